using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reply to AddObject: the instance number of the new object and a status (0 applied, 1
    /// applied after the session ends).
    /// </summary>
    public class AddObjectResponse : AbstractMethod
    {
        private const string INSTANCE_NUMBER = "InstanceNumber";
        private const string STATUS = "Status";

        /// <summary>
        /// xsd:unsignedInt, held as a long like the other unsignedInt values.
        /// </summary>
        public long InstanceNumber { get; set; }

        public int Status { get; set; }

        public AddObjectResponse()
        {
            MethodName = "AddObjectResponse";
            InstanceNumber = 0;
            Status = 0;
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateElement(INSTANCE_NUMBER, "" + InstanceNumber));
            body.AppendChild(soapMessageModel.CreateElement(STATUS, "" + Status));
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            InstanceNumber = long.Parse(GetRequestElement(body, INSTANCE_NUMBER));
            Status = int.Parse(GetRequestElement(body, STATUS));
        }
    }
}
