using System;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Upload RPC: the device sends a file of the given type to the URL (HTTP PUT/POST), after
    /// DelaySeconds.
    /// </summary>
    public class Upload : AbstractMethod
    {
        private const string COMMAND_KEY = "CommandKey";
        private const string FILE_TYPE = "FileType";
        private const string URL = "URL";
        private const string USERNAME = "Username";
        private const string PASSWORD = "Password";
        private const string DELAY_SECONDS = "DelaySeconds";

        public string CommandKey { get; set; }

        /// <summary>
        /// e.g. "1 Vendor Configuration File", "2 Vendor Log File" or a vendor type such as
        /// "4 Vendor access list File".
        /// </summary>
        public string FileType { get; set; }

        public string Url { get; set; }

        public string UserName { get; set; }

        public string PassWord { get; set; }

        public int DelaySeconds { get; set; }

        /// <summary>
        /// Strings start empty and the delay at zero, so no null text is written.
        /// </summary>
        public Upload()
        {
            MethodName = "Upload";
            CommandKey = "";
            FileType = "";
            Url = "";
            UserName = "";
            PassWord = "";
            DelaySeconds = 0;
        }

        /// <summary>
        /// Appends the six arguments in the RPC's order.
        /// </summary>
        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateElement(COMMAND_KEY, CommandKey));
            body.AppendChild(soapMessageModel.CreateElement(FILE_TYPE, FileType));
            body.AppendChild(soapMessageModel.CreateElement(URL, Url));
            body.AppendChild(soapMessageModel.CreateElement(USERNAME, UserName));
            body.AppendChild(soapMessageModel.CreateElement(PASSWORD, PassWord));
            body.AppendChild(soapMessageModel.CreateElement(DELAY_SECONDS, DelaySeconds.ToString()));
        }

        /// <summary>
        /// All six children are required; DelaySeconds must be numeric.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            CommandKey = GetRequestElement(body, COMMAND_KEY);
            FileType = GetRequestElement(body, FILE_TYPE);
            Url = GetRequestElement(body, URL);
            UserName = GetRequestElement(body, USERNAME);
            PassWord = GetRequestElement(body, PASSWORD);
            DelaySeconds = Int32.Parse(GetRequestElement(body, DELAY_SECONDS));
        }
    }
}
