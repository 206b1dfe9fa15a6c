/*
 * Builds and reads the SOAP bodies of two replies. UploadResponse carries a numeric Status and two
 * time strings. FactoryResetResponse has an empty body in both directions.
 */
using BelsaRix.AcsServer.Struct;
using System;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    public class UploadResponse : AbstractMethod
    {
        private const string STATUS = "Status";
        private const string START_TIME = "StartTime";
        private const string COMPLETE_TIME = "CompleteTime";

        public int Status { get; set; }

        public string StartTime { get; set; }

        public string CompleteTime { get; set; }

        public UploadResponse()
        {
            MethodName = "UploadResponse";
            // Both times default to the local time at construction as xsd:dateTime values, so a
            // reply built without setting them reports both as now.
            Status = 0;
            // Defaults to the current local time as an xsd:dateTime value, so a reply built without setting
            // times reports both as now.
            StartTime = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
            CompleteTime = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement status = soapMessageModel.CreateElement(STATUS);
            // Written as Status, StartTime, CompleteTime; the status is the integer's decimal
            // text.
            status.InnerText = "" + Status;
            XmlElement startTime = soapMessageModel.CreateElement(START_TIME);
            startTime.InnerText = StartTime;
            XmlElement completeTime = soapMessageModel.CreateElement(COMPLETE_TIME);
            completeTime.InnerText = CompleteTime;

            body.AppendChild(status);
            body.AppendChild(startTime);
            body.AppendChild(completeTime);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            StartTime = GetRequestElement(body, START_TIME);
            CompleteTime = GetRequestElement(body, COMPLETE_TIME);
            // int.Parse throws FormatException when the Status text is not a whole number.
            Status = int.Parse(GetRequestElement(body, STATUS));
        }
    }
    /// <summary>
    /// Only the method name marks this reply; no body fields are written or read.
    /// </summary>
    public class FactoryResetResponse:AbstractMethod
    {
        public FactoryResetResponse()
        {
            MethodName = "FactoryResetResponse";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {

        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            
        }
    }
}
