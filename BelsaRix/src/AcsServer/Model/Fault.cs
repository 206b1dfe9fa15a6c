using System.Collections.Generic;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// A CWMP fault: SOAP-ENV:Fault with faultcode and faultstring, whose detail holds cwmp:Fault
    /// with FaultCode, FaultString and, for SetParameterValues, one SetParameterValuesFault per
    /// rejected parameter. FaultStt holds the code as a number once parsed.
    /// </summary>
    public class Fault : AbstractMethod
    {
        private const string SOAP_FAULT_CODE = "faultcode";
        private const string SOAP_FAULT_STRING = "faultstring";
        private const string DETAIL = "detail";
        private const string SET_PARAMETER_VALUES_FAULT = "SetParameterValuesFault";
        private const string PARAMETER_NAME = "ParameterName";

        /// <summary>
        /// The cwmp:Fault FaultCode as text, e.g. "9005".
        /// </summary>
        public string FaultCodeCwmp { get; set; }

        public string FaultStringCwmp { get; set; }

        public List<SetParameterValueFault> SetParamValFaultList { get; private set; }

        public Fault()
        {
            MethodName = FAULT;
            FaultCodeCwmp = "";
            FaultStringCwmp = "";
            SetParamValFaultList = new List<SetParameterValueFault>();
        }

        /// <summary>
        /// Fills the cwmp:Fault element, then moves it into SOAP-ENV:Fault/detail in its place
        /// in the SOAP body.
        /// </summary>
        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateElement(FaultCode, FaultCodeCwmp));
            body.AppendChild(soapMessageModel.CreateElement(FaultString, FaultStringCwmp));
            foreach (SetParameterValueFault setFault in SetParamValFaultList)
            {
                XmlElement setFaultEle = soapMessageModel.CreateElement(SET_PARAMETER_VALUES_FAULT);
                setFaultEle.AppendChild(soapMessageModel.CreateElement(PARAMETER_NAME, setFault.ParameterName));
                setFaultEle.AppendChild(soapMessageModel.CreateElement(FaultCode, setFault.FaultCode));
                setFaultEle.AppendChild(soapMessageModel.CreateElement(FaultString, setFault.FaultString));
                body.AppendChild(setFaultEle);
            }

            XmlElement soapFault = soapMessageModel.CreateElementNS(FAULT, SOAP_ENV, URL_ENVELOPE);
            soapFault.AppendChild(soapMessageModel.CreateElement(SOAP_FAULT_CODE, IsClientFault() ? "Client" : "Server"));
            soapFault.AppendChild(soapMessageModel.CreateElement(SOAP_FAULT_STRING, "CWMP fault"));
            XmlElement detail = soapMessageModel.CreateElement(DETAIL);
            soapFault.AppendChild(detail);
            body.ParentNode.ReplaceChild(soapFault, body);
            detail.AppendChild(body);
        }

        /// <summary>
        /// Gets the cwmp:Fault element (and no envelope model). FaultCode and FaultString are
        /// required; a missing part of a SetParameterValuesFault entry is read as empty.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            FaultCodeCwmp = GetRequestElement(body, FaultCode);
            FaultStringCwmp = GetRequestElement(body, FaultString);
            SetParamValFaultList.Clear();
            foreach (XmlNode node in body.ChildNodes)
            {
                if (!(node is XmlElement) || node.Name != SET_PARAMETER_VALUES_FAULT)
                    continue;
                XmlElement setFaultEle = (XmlElement)node;
                SetParamValFaultList.Add(new SetParameterValueFault(GetChildText(setFaultEle, PARAMETER_NAME),
                    GetChildText(setFaultEle, FaultCode), GetChildText(setFaultEle, FaultString)));
            }
        }

        /// <summary>
        /// SOAP faultcode "Client" for the invalid-argument faults (8003, 9003, 9005 to 9008),
        /// "Server" for the rest, as TR-069 assigns them.
        /// </summary>
        private bool IsClientFault()
        {
            switch ((FaultCodeCwmp ?? "").Trim())
            {
                case "8003":
                case "9003":
                case "9005":
                case "9006":
                case "9007":
                case "9008":
                    return true;
                default:
                    return false;
            }
        }
    }
}
