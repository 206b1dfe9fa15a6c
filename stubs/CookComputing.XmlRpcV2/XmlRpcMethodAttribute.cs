// Stand-in for XML-RPC.NET's XmlRpcMethodAttribute: names the XML-RPC method ("redirect.openDoor")
// that a public method of an XmlRpcListenerService subclass answers.
using System;

namespace CookComputing.XmlRpc
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method)
        {
            Method = method;
        }

        public string Method { get; }
    }
}
