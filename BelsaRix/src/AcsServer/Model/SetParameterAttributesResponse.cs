using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reply to SetParameterAttributes; it has no arguments.
    /// </summary>
    public class SetParameterAttributesResponse : AbstractMethod
    {
        public SetParameterAttributesResponse()
        {
            MethodName = "SetParameterAttributesResponse";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
        }
    }
}
