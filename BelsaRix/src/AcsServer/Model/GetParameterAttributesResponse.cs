using BelsaRix.AcsServer.Struct;
using System.Collections.Generic;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reply listing, for each parameter, its notification setting and the access list of who
    /// may change it.
    /// </summary>
    public class GetParameterAttributesResponse : AbstractMethod
    {
        private const string PARAMETER_LIST = "ParameterList";
        private const string PARAMETER_ATTRIBUTE_STRUCT = "ParameterAttributeStruct";
        private const string NAME = "Name";
        private const string NOTIFICATION = "Notification";
        private const string ACCESS_LIST = "AccessList";

        public List<ParameterAttributeStruct> ParameterList { get; private set; }

        public GetParameterAttributesResponse()
        {
            MethodName = "GetParameterAttributesResponse";
            ParameterList = new List<ParameterAttributeStruct>();
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement parameterList = soapMessageModel.CreateElement(PARAMETER_LIST);
            if (ParameterList.Count > 0)
            {
                GetArrayTypeAttribute(parameterList, PARAMETER_ATTRIBUTE_STRUCT, ParameterList.Count);
                foreach (ParameterAttributeStruct attr in ParameterList)
                {
                    XmlElement attrEle = soapMessageModel.CreateElement(PARAMETER_ATTRIBUTE_STRUCT);
                    attrEle.AppendChild(soapMessageModel.CreateElement(NAME, attr.Name));
                    attrEle.AppendChild(soapMessageModel.CreateElement(NOTIFICATION, "" + attr.Notification));
                    attrEle.AppendChild(soapMessageModel.CreateStringArray(ACCESS_LIST, attr.AccessList));
                    parameterList.AppendChild(attrEle);
                }
            }
            body.AppendChild(parameterList);
        }

        /// <summary>
        /// Parsed entries are appended; Name and a numeric Notification are required in each.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement parameterList = GetRequestChildElement(body, PARAMETER_LIST);
            foreach (XmlNode node in parameterList.ChildNodes)
            {
                if (!(node is XmlElement) || node.Name != PARAMETER_ATTRIBUTE_STRUCT)
                    continue;
                XmlElement attrEle = (XmlElement)node;
                ParameterAttributeStruct attr = new ParameterAttributeStruct();
                attr.Name = GetRequestElement(attrEle, NAME);
                attr.Notification = int.Parse(GetRequestElement(attrEle, NOTIFICATION));
                attr.AccessList = SoapMessageModel.ParseStringArray(GetRequestChildElement(attrEle, ACCESS_LIST));
                ParameterList.Add(attr);
            }
        }
    }
}
