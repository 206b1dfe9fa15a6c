using System.Collections.Generic;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Asks the device for the values of the named parameters (a name ending in "." asks for a
    /// whole object); sent as a ParameterNames array of xsd:string.
    /// </summary>
    public class GetParameterValues : AbstractMethod
    {
        private const string PARAMETER_NAMES = "ParameterNames";

        /// <summary>
        /// Starts empty, so names can be added at once; null is sent as an empty array.
        /// </summary>
        public List<string> ParameterNames { get; set; }

        public GetParameterValues()
        {
            MethodName = "GetParameterValues";
            ParameterNames = new List<string>();
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateStringArray(PARAMETER_NAMES, ParameterNames));
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            ParameterNames = SoapMessageModel.ParseStringArray(GetRequestChildElement(body, PARAMETER_NAMES));
        }
    }
}
