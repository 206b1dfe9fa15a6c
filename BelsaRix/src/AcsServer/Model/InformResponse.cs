using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// The ACS reply to an Inform, carrying the number of envelopes the ACS accepts in one HTTP
    /// POST.
    /// </summary>
    public class InformResponse : AbstractMethod
    {
        private const string MAX_ENVELOPES = "MaxEnvelopes";

        public int MaxEnvelopes { get; set; }

        public InformResponse()
        {
            MethodName = "InformResponse";
            MaxEnvelopes = 1;
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement maxEnvelopes = soapMessageModel.CreateElement(MAX_ENVELOPES);
            maxEnvelopes.InnerText = "" + MaxEnvelopes;
            body.AppendChild(maxEnvelopes);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            MaxEnvelopes = int.Parse(GetRequestElement(body, MAX_ENVELOPES));
        }
    }
}
