using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reboot RPC; the CommandKey comes back in the M Reboot event of the Inform after the
    /// restart.
    /// </summary>
    public class Reboot : AbstractMethod
    {
        private const string COMMAND_KEY = "CommandKey";

        public string CommandKey { get; set; }

        public Reboot()
        {
            MethodName = "Reboot";
            CommandKey = "";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateElement(COMMAND_KEY, CommandKey));
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            CommandKey = GetRequestElement(body, COMMAND_KEY);
        }
    }
}
