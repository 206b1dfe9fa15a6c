using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reply to Reboot; it has no arguments. The device restarts after sending it.
    /// </summary>
    public class RebootResponse : AbstractMethod
    {
        public RebootResponse()
        {
            MethodName = "RebootResponse";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }
    }
}
