/*
 * Reply to a parameter write, holding only an integer Status that is written and read as decimal
 * text.
 */
using BelsaRix.AcsServer.Struct;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    public class SetParameterValuesResponse : AbstractMethod
    {
        /// <summary>
        /// The two named status values; Status starts at 0 because it is an int that the
        /// constructor does not set.
        /// </summary>
        public const int Status_Submit_Use = 0;
        public const int Status_Submit = 1;

        private const string STATUS = "Status";

        public int Status { get; set; }


        public SetParameterValuesResponse()
        {
            MethodName = "SetParameterValuesResponse";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement status = soapMessageModel.CreateElement(STATUS);
            status.InnerText = "" + Status;
            body.AppendChild(status);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            Status = int.Parse(GetRequestElement(body, STATUS));
        }
    }
}
