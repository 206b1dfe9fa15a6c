// Stand-in for XML-RPC.NET's XmlRpcResponse: the value carried by a methodResponse.
namespace CookComputing.XmlRpc
{
    public class XmlRpcResponse
    {
        /// <summary>
        /// The returned value as decoded: string, int, long, bool, double, DateTime, byte[],
        /// object[] for an array, Dictionary&lt;string, object&gt; for a struct, or null for nil.
        /// </summary>
        public object retVal;

        public XmlRpcResponse()
        {
        }

        public XmlRpcResponse(object retValue)
        {
            retVal = retValue;
        }
    }
}
