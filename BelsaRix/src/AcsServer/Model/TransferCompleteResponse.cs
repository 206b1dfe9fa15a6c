using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// The ACS reply to a TransferComplete; it has no arguments.
    /// </summary>
    public class TransferCompleteResponse : AbstractMethod
    {
        public TransferCompleteResponse()
        {
            MethodName = "TransferCompleteResponse";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }
    }
}
