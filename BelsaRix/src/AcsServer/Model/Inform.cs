using BelsaRix.AcsServer.Struct;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// Message the device sends to open a session. It carries the device identity, its events,
    /// MaxEnvelopes, RetryCount, the device time and a parameter list.
    /// </summary>
    public class Inform : AbstractMethod
    {
        public const string MAXENV = "MaxEnvelopes";
        public const string RETRYCOUNT = "RetryCount";
        public const string CURRENTTIME = "CurrentTime";


        public DeviceId M_DeviceId
        {
            get;
            private set;
        }

        public Event M_Event
        {
            get;
            private set;
        }

        public ParameterList M_ParameterList
        {
            get;
            private set;
        }

        public int MaxEnvelopes { get; set; }

        public int RetryCount { get; set; }

        public string CurrentTime { get; set; }

        public Inform()
        {
            MethodName = "Inform";
            M_DeviceId = new DeviceId();
            M_Event = new Event();
            M_ParameterList = new ParameterList();
        }

        /// <summary>
        /// Written in the order DeviceId, Event, MaxEnvelopes, RetryCount, CurrentTime,
        /// ParameterList; the numbers are written as decimal text.
        /// </summary>
        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            M_DeviceId.AddThisToBody(body, soapMessageModel);
            M_Event.AddThisToBody(body, soapMessageModel);
            XmlElement maxEnv = soapMessageModel.CreateElement(MAXENV);
            maxEnv.InnerText = "" + MaxEnvelopes;
            XmlElement retryCount = soapMessageModel.CreateElement(RETRYCOUNT);
            retryCount.InnerText = "" + RetryCount;
            XmlElement currentTime = soapMessageModel.CreateElement(CURRENTTIME);
            currentTime.InnerText = CurrentTime;
            body.AppendChild(maxEnv);
            body.AppendChild(retryCount);
            body.AppendChild(currentTime);

            M_ParameterList.AddThisToBody(body, soapMessageModel);
        }

        /// <summary>
        /// Read by element name, in an order that differs from the write order; DeviceId is read
        /// first.
        /// </summary>
        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            M_DeviceId.ParseBodyOfThis(body, soapMessageModel);
            // int.Parse throws FormatException when MaxEnvelopes or RetryCount is not numeric. A
            // parsed 0 becomes 1 once assigned to AcsProcessControl.MaxEnvelopes.
            MaxEnvelopes = int.Parse(GetRequestElement(body, MAXENV));
            RetryCount = int.Parse(GetRequestElement(body, RETRYCOUNT));
            CurrentTime = GetRequestElement(body, CURRENTTIME);
            M_Event.ParseBodyOfThis(body, soapMessageModel);
            M_ParameterList.ParseBodyOfThis(body, soapMessageModel);
        }
    }
}
