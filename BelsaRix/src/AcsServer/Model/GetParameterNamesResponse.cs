/*
 * Serializes and parses the list of parameter names, each with a writable flag. On output each
 * entry becomes a ParameterInfoStruct element holding Name and Writable, where Writable is written
 * as "1" or "0". On input the writable flag accepts either boolean words or digits.
 */
using BelsaRix.AcsServer.Struct;
using System;
using System.Linq;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    public class GetParameterNamesResponse : AbstractMethod
    {
        private const string PARAMETER_LIST = "ParameterList";
        private const string PARAMETER_INFO_STRUCT = "ParameterInfoStruct";//结构体，名称
        private const string NAME = "Name";
        private const string WRITABLE = "Writable";

        public ParameterInfoStructList ParameterList { get; private set; }

        public GetParameterNamesResponse()
        {
            MethodName = "GetParameterNamesResponse";
            ParameterList = new ParameterInfoStructList();
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement parameterList = soapMessageModel.CreateElement(PARAMETER_LIST);
            // The array-type attribute is added only for a non-empty list; an empty list still
            // writes an empty ParameterList element.
            if (ParameterList.Count > 0)
            {
                GetArrayTypeAttribute(parameterList, PARAMETER_LIST, ParameterList.Count);
                foreach (ParameterInfoStruct parameterInfoStruct in ParameterList)
                {
                    XmlElement info = soapMessageModel.CreateElement(PARAMETER_INFO_STRUCT);
                    XmlElement name = soapMessageModel.CreateElement(NAME);
                    name.InnerText = parameterInfoStruct.Name;
                    XmlElement writable = soapMessageModel.CreateElement(WRITABLE);
                    writable.InnerText = parameterInfoStruct.Writable ? "1" : "0";
                    info.AppendChild(name);
                    info.AppendChild(writable);
                    parameterList.AppendChild(info);
                }
            }
            body.AppendChild(parameterList);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement parameterList = GetRequestChildElement(body, PARAMETER_LIST);
            // GetElementsByTagName matches descendants at any depth, not only direct children.
            XmlNodeList parameterInfoList = parameterList.GetElementsByTagName(PARAMETER_INFO_STRUCT);
            foreach (XmlNode parameterInfoNode in parameterInfoList)
            {
                if (parameterInfoNode is XmlElement)
                {
                    ParameterInfoStruct info = new ParameterInfoStruct();
                    info.Name = GetRequestChildElement((XmlElement)parameterInfoNode, NAME).InnerText;
                    String writable = GetRequestChildElement((XmlElement)parameterInfoNode, WRITABLE).InnerText;
                    // "true" and "false" are parsed as booleans; any other text is true only when
                    // it is exactly "1". So "0", "TRUE" and "" all give false.
                    if ("true".Equals(writable) || "false".Equals(writable))
                    {
                        info.Writable = bool.Parse(writable);
                    }
                    else
                    {
                        info.Writable = "1".Equals(writable);
                    }
                    ParameterList.Add(info);
                }
            }
        }
    }
}
