// Stand-in for XML-RPC.NET's XmlRpcResponseDeserializer: decodes a methodResponse document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CookComputing.XmlRpc
{
    public class XmlRpcResponseDeserializer
    {
        /// <summary>
        /// Reads a methodResponse from the stream. The value is converted to returnType unless that
        /// is object (or void, which yields null). A fault response throws XmlRpcFaultException;
        /// a document that is not a valid methodResponse throws XmlException.
        /// </summary>
        public XmlRpcResponse DeserializeResponse(Stream stm, Type returnType)
        {
            if (stm == null)
                throw new ArgumentNullException("stm");
            try
            {
                XmlElement root = XmlRpcCodec.Load(stm).DocumentElement;
                if (root == null || root.Name != "methodResponse")
                    throw new XmlException("Expected <methodResponse>");
                XmlElement fault = XmlRpcCodec.Single(root, "fault");
                if (fault != null)
                {
                    var members = XmlRpcCodec.ReadValue(XmlRpcCodec.Single(fault, "value")) as Dictionary<string, object>;
                    object code = null, text = null;
                    if (members == null || !members.TryGetValue("faultCode", out code) || !members.TryGetValue("faultString", out text))
                        throw new XmlException("Invalid <fault>");
                    int faultCode = code is int ? (int)code : (code is long ? (int)(long)code : 0);
                    throw new XmlRpcFaultException(faultCode, Convert.ToString(text));
                }
                XmlElement paramsElem = XmlRpcCodec.Single(root, "params");
                XmlElement param = paramsElem != null ? XmlRpcCodec.Single(paramsElem, "param") : null;
                if (param == null)
                {
                    // A response to a void method may carry no value.
                    if (returnType == typeof(void))
                        return new XmlRpcResponse(null);
                    throw new XmlException("methodResponse carries no <param>");
                }
                object value = XmlRpcCodec.ReadValue(XmlRpcCodec.Single(param, "value"));
                if (returnType == null || returnType == typeof(object))
                    return new XmlRpcResponse(value);
                if (returnType == typeof(void))
                    return new XmlRpcResponse(null);
                return new XmlRpcResponse(XmlRpcCodec.ConvertTo(value, returnType));
            }
            catch (XmlRpcFormatException ex)
            {
                throw new XmlException(ex.Message);
            }
            catch (XmlRpcTypeMismatchException ex)
            {
                throw new InvalidCastException("Response value: " + ex.Message);
            }
        }
    }
}
