using System;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Asks the device for the parameter names under a path: with NextLevel only the direct
    /// children, otherwise the whole subtree.
    /// </summary>
    public class GetParameterNames : AbstractMethod
    {
        private const string PARAMETER_PATH = "ParameterPath";
        private const string NEXT_LEVEL = "NextLevel";

        /// <summary>
        /// The path sent as ParameterPath, e.g. "InternetGatewayDevice."; empty means the whole
        /// tree.
        /// </summary>
        public string ParamterPath { get; set; }

        public bool NextLevel { get; set; }

        public GetParameterNames(string paramterPath, bool nextLevel)
        {
            MethodName = "GetParameterNames";
            ParamterPath = paramterPath ?? "";
            NextLevel = nextLevel;
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateElement(PARAMETER_PATH, ParamterPath));
            // xsd:boolean written as 1 or 0, like the CWMP header flags.
            body.AppendChild(soapMessageModel.CreateElement(NEXT_LEVEL, NextLevel ? "1" : "0"));
        }

        /// <summary>
        /// NextLevel is true for "1" or "true" in any case.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            ParamterPath = GetRequestElement(body, PARAMETER_PATH);
            string nextLevel = GetRequestElement(body, NEXT_LEVEL).Trim();
            NextLevel = nextLevel == "1" || nextLevel.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
