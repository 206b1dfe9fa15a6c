using System;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Reply to Download: status (0 done, 1 not yet, a TransferComplete follows) with the start
    /// and completion times of the transfer.
    /// </summary>
    public class DownloadResponse : AbstractMethod
    {
        private const string STATUS = "Status";
        private const string START_TIME = "StartTime";
        private const string COMPLETE_TIME = "CompleteTime";

        public int Status { get; set; }

        public string StartTime { get; set; }

        public string CompleteTime { get; set; }

        /// <summary>
        /// Same defaults as UploadResponse: status 0 and both times now.
        /// </summary>
        public DownloadResponse()
        {
            MethodName = "DownloadResponse";
            Status = 0;
            StartTime = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
            CompleteTime = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            body.AppendChild(soapMessageModel.CreateElement(STATUS, "" + Status));
            body.AppendChild(soapMessageModel.CreateElement(START_TIME, StartTime));
            body.AppendChild(soapMessageModel.CreateElement(COMPLETE_TIME, CompleteTime));
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            StartTime = GetRequestElement(body, START_TIME);
            CompleteTime = GetRequestElement(body, COMPLETE_TIME);
            Status = int.Parse(GetRequestElement(body, STATUS));
        }
    }
}
