/*
 * Holds a list of ParameterValueStruct entries and converts it to and from the SOAP ParameterList
 * element. AddThisToBody writes each entry as a ParameterValueStruct with a Name and a typed
 * Value, and tags the list as a SOAP array of its current size. ParseBodyOfThis reads entries back
 * and picks the entry subclass from the xsd type named in each Value's xsi:type. The constants are
 * parameter paths that callers can use as names.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using BelsaRix.AcsServer.Model;

namespace BelsaRix.AcsServer.Struct
{
    /// <summary>
    /// 设备属性列表对象
    /// </summary>
    public class ParameterList : AbstractStruct
    {
        private const string ParameterListNode = "ParameterList";

        private const string ParameterValueStructNode = "ParameterValueStruct";
        private const string NameNode = "Name";
        private const string ValueNode = "Value";

        /// <summary>
        /// Created once in the constructor and only changed in place afterwards, so it is never
        /// null.
        /// </summary>
        public ParameterValueStructList ParameterValueList { get; private set; }
        public ParameterList()
        {
            ParameterValueList = new ParameterValueStructList();
        }

        /// <summary>
        /// A null list is ignored; entries are added in order, and duplicates are kept.
        /// </summary>
        public void AddParamValues(List<ParameterValueStruct> pvsList)
        {
            if (pvsList != null)
            {
                foreach (var pvs in pvsList)
                {
                    ParameterValueList.Add(pvs);
                }
            }
        }

        public int Size()
        {
            return ParameterValueList.Count;
        }

        public void Clear()
        {
            ParameterValueList.Clear();
        }

        public void RemoveParamValues(ParameterValueStruct paramValue)
        {
            ParameterValueList.Remove(paramValue);
        }


        public const string SpecVesion =
            "InternetGatewayDevice.DeviceInfo.SpecVersion";

        public const string HardwareVersion =
            "InternetGatewayDevice.DeviceInfo.HardwareVersion";

        public const string SoftwareVesion =
            "InternetGatewayDevice.DeviceInfo.SoftwareVersion";

        public const string ProvisioningCode =
            "InternetGatewayDevice.DeviceInfo.ProvisioningCode";

        public const string ConnectionRequestURL =
            "InternetGatewayDevice.ManagementServer.ConnectionRequestURL";

        public const string UdpConnectionRequestAddress =
            "InternetGatewayDevice.ManagementServer.UDPConnectionRequestAddress";

        public const string ParameterKey =
            "InternetGatewayDevice.ManagementServer.ParameterKey";

        /// <summary>
        /// A path template with brace placeholders, not a literal parameter name.
        /// </summary>
        public const string ExternalIPAddress =
            "InternetGatewayDevice.WANDevice.{i}WANConnectionDevice.{j}." +
            "WAN{***}Connection.{k}.ExternalIPAddress";

        public override void AddThisToBody(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement parameterList =
                soapMessageModel.CreateElement(ParameterList.ParameterListNode);

            // An empty list still writes a bare ParameterList element, but without the array
            // attributes.
            if (Size() > 0)
            {
                // Example: with 2 entries, the element gets
                // SOAP-ENC:arrayType="cwmp:ParameterValueStruct[2]".
                AbstractMethod.GetArrayTypeAttribute(parameterList,
                    ParameterList.ParameterValueStructNode, Size());
                foreach (ParameterValueStruct pvs in ParameterValueList)
                {
                    XmlElement parameterValueStruct =
                         soapMessageModel.CreateElement(ParameterValueStructNode);
                    XmlElement name = soapMessageModel.CreateElement(NameNode);
                    name.InnerText = pvs.Name;
                    XmlElement value = soapMessageModel.CreateElement(ValueNode);
                    // Value is written through Convert.ToString, a boolean is lower-cased to "true"
                    // or "false" and null becomes an empty string.
                    value.InnerText = Convert.ToString(pvs.Value);
                    if (pvs.Value is bool) value.InnerText = value.InnerText.ToLowerInvariant();
                    // ValueType is written straight into the type; for example, "int" gives
                    // xsi:type="xsd:int".
                    value.SetAttribute(AbstractMethod.XSI + ":" + "type", AbstractMethod.XSD + ":" + pvs.ValueType);
                    parameterValueStruct.AppendChild(name);
                    parameterValueStruct.AppendChild(value);
                    parameterList.AppendChild(parameterValueStruct);
                }
            }
            body.AppendChild(parameterList);
        }

        public override void ParseBodyOfThis(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement parameterList = GetRequestChildElement(soapMessageModel,
                body, ParameterList.ParameterListNode);
            // GetElementsByTagName matches descendants at any depth by qualified name, so entries
            // must use the unprefixed name ParameterValueStruct.
            XmlNodeList parameterValueStructList =
                parameterList.GetElementsByTagName(ParameterList.ParameterValueStructNode);
            // Parsed entries are appended to whatever the list already holds; nothing is cleared
            // first.
            foreach (var row in parameterValueStructList)
            {
                XmlNode node = (XmlNode)row;
                if (node is XmlElement)
                {
                    XmlElement parameterValueStruct = (XmlElement)node;
                    XmlElement name = GetRequestChildElement(soapMessageModel,
                        parameterValueStruct, NameNode);
                    XmlElement value = GetRequestChildElement(soapMessageModel,
                        parameterValueStruct, ValueNode);
                    ParameterValueStruct paramStruct = null;
                    // GetAttribute returns "" when the attribute is absent, and the next check
                    // then stores the text as an untyped object value.
                    string type = value.GetAttribute("xsi:type");
                    try
                    {
                        if (type == null || type.Trim().Equals(""))
                        {
                            paramStruct = new ParameterValueStructObject(name.InnerText, value.InnerText);
                            ParameterValueList.Add(paramStruct);
                            continue;
                        }
                        // Example: "xsd:int" splits into "int". A type without "xsd:" has no
                        // second part, so the indexing throws and the catch below drops the entry.
                        string dataType = type.Split(new string[] { "xsd:" }, StringSplitOptions.None)[1];
                        if (dataType.Equals("string"))
                        {
                            paramStruct = new ParameterValueStructStr(name.InnerText, value.InnerText);
                        }
                        else if (dataType.Equals("int"))
                        {
                            // Empty or non-numeric text throws here as well, and the entry is
                            // dropped without a trace.
                            paramStruct = new ParameterValueStructInt(name.InnerText, Int32.Parse(value.InnerText));
                        }
                        else if (dataType.Equals("unsignedInt"))
                        {
                            paramStruct = new ParameterValueStructUnsignedInt(name.InnerText, Int64.Parse(value.InnerText));
                        }
                        else if (dataType.Equals("boolean"))
                        {

                            // Trimmed "1", or "true" in any case, gives true; any other text, "0"
                            // included, gives false.
                            paramStruct = new ParameterValueStructBoolean(name.InnerText, value.InnerText.Trim() == "1" || value.InnerText.Trim().ToLower() == "true" ? true : false);
                        }
                        else
                        {
                            paramStruct = new ParameterValueStructObject(name.InnerText, value.InnerText);
                        }
                        ParameterValueList.Add(paramStruct);
                    }
                    catch
                    { 
                    }
                }
            }
        }
    }
}
