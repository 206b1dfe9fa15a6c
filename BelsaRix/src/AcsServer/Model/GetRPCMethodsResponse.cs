using System.Collections.Generic;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reply to GetRPCMethods: the names of the supported methods as an xsd:string array.
    /// </summary>
    public class GetRPCMethodsResponse : AbstractMethod
    {
        private const string METHOD_LIST = "MethodList";

        public List<string> MethodList { get; private set; }

        public GetRPCMethodsResponse()
        {
            MethodName = "GetRPCMethodsResponse";
            MethodList = new List<string>();
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateStringArray(METHOD_LIST, MethodList));
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            MethodList = SoapMessageModel.ParseStringArray(GetRequestChildElement(body, METHOD_LIST));
        }
    }
}
