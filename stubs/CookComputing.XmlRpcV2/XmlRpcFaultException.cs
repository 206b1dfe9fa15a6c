// Stand-in for XML-RPC.NET's XmlRpcFaultException: a <fault> response. The deserializer throws it
// when a server answers with a fault; a service method may throw it to answer with a chosen fault.
using System;

namespace CookComputing.XmlRpc
{
    [Serializable]
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base("Server returned a fault exception: [" + faultCode + "] " + faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }

        public int FaultCode { get; private set; }

        public string FaultString { get; private set; }
    }
}
