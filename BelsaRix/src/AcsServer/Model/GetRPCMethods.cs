using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Asks the peer for the RPC methods it supports; it has no arguments. Either side may send
    /// it.
    /// </summary>
    public class GetRPCMethods : AbstractMethod
    {
        public GetRPCMethods()
        {
            MethodName = "GetRPCMethods";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }
    }
}
