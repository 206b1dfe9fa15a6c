using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reply to DeleteObject: status 0 when the object was deleted and applied, 1 when applied
    /// after the session ends.
    /// </summary>
    public class DeleteObjectResponse : AbstractMethod
    {
        private const string STATUS = "Status";

        public int Status { get; set; }

        public DeleteObjectResponse()
        {
            MethodName = "DeleteObjectResponse";
            Status = 0;
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateElement(STATUS, "" + Status));
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            Status = int.Parse(GetRequestElement(body, STATUS));
        }
    }
}
