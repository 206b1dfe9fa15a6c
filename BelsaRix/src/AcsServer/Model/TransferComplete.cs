/*
 * Report that a file transfer has finished, carrying CommandKey, the start and completion times,
 * and a fault code with its fault text. A new instance has an empty CommandKey and both times set
 * to the local time at construction. On output the fault structure is always written, even when it
 * holds no fault. On input a missing fault structure becomes code 0 with empty text.
 */
using BelsaRix.AcsServer.Struct;
using System;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    public class TransferComplete : AbstractMethod
    {
        private const string START_TIME = "StartTime";
        private const string COMPLETE_TIME = "CompleteTime";
        private const string COMMAND_KEY = "CommandKey";
        private const string FAULT_STRUCT = "FaultStruct";//故障码
        private const string FAULT_CODE = "FaultCode";
        private const string FAULT_STRING = "FaultString";

        public string CommandKey { get; set; }
        public string StartTime { get; set; }
        public string CompleteTime { get; set; }

        public FaultStruct M_FaultStruct { get; private set; }

        public TransferComplete()
        {
            MethodName = "TransferComplete";
            CommandKey = "";
            // Default times are the local time at construction as xsd:dateTime values, used when
            // nothing else sets them.
            StartTime = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
            CompleteTime = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local);
            M_FaultStruct = new FaultStruct();
        }

        /// <summary>
        /// Written as CommandKey, FaultStruct (FaultCode then FaultString), StartTime,
        /// CompleteTime.
        /// </summary>
        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement commandKeyEle = soapMessageModel.CreateElement(COMMAND_KEY, CommandKey);
            body.AppendChild(commandKeyEle);
            XmlElement faultStructEle = soapMessageModel.CreateElement(FAULT_STRUCT);
            XmlElement faultCodeEle = soapMessageModel.CreateElement(FAULT_CODE);
            faultCodeEle.InnerText = "" + M_FaultStruct.FaultCode;
            faultStructEle.AppendChild(faultCodeEle);

            XmlElement faultStringEle = soapMessageModel.CreateElement(FAULT_STRING);
            faultStringEle.InnerText = M_FaultStruct.FaultString;
            faultStructEle.AppendChild(faultStringEle);
            body.AppendChild(faultStructEle);

            XmlElement startTime = soapMessageModel.CreateElement(START_TIME);
            startTime.InnerText = StartTime;
            body.AppendChild(startTime);
            XmlElement completeTime = soapMessageModel.CreateElement(COMPLETE_TIME);
            completeTime.InnerText = CompleteTime;
            body.AppendChild(completeTime);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            CommandKey = GetRequestElement(body, COMMAND_KEY);
            StartTime = GetRequestElement(body, START_TIME);
            CompleteTime = GetRequestElement(body, COMPLETE_TIME);
            // Without a FaultStruct element the defaults below remain, so SetFault receives 0 and
            // "".
            XmlElement faultStructEle = GetRequestChildElement(body, FAULT_STRUCT);
            int faultCode = 0;
            String faultString = "";
            if(faultStructEle != null)
            {
                // int.Parse throws FormatException when FaultCode is not a whole number.
                faultCode = int.Parse(GetRequestElement(faultStructEle, FAULT_CODE));
                faultString = GetRequestElement(faultStructEle, FAULT_STRING);
            }
            M_FaultStruct.SetFault(faultCode, faultString);
        }
    }
}
