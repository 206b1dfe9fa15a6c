/*
 * Models the event codes carried in a SOAP Event element, each stored as an EventStruct of code
 * and command key. Callers edit the list with AddEventCode, RemoveEventCode and Clear, then write
 * it with AddThisToBody, or fill it from a received body with ParseBodyOfThis. GetEventCodes hands
 * out a copy. The constants are the element names and the numbered event code strings.
 */
using BelsaRix.AcsServer.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BelsaRix.AcsServer.Struct
{
    public class Event : AbstractStruct
    {
        public const string EVENT = "Event";
        public const string EVENTSTRUCT = "EventStruct";
        public const string EVENTCODE = "EventCode";
        public const string COMMANDKEY = "CommandKey";


        //设备初始化，设备通过唯一ACS URL连接后或者当设备的acs url成功改变
        public const string BOOTSTRAP = "0 BOOTSTRAP";

        // 任何无线（re）启动通知，或基础kernel (root file system) 被更新
        public const string BOOT = "1 BOOT";

        // 设备接受到一个参数为PeriodicInformInterval，周期广播事件
        public const string PERIODIC = "2 PERIODIC";

        // 参考CommondKey(此参数中包括 ScheduleInform)
        public const string SCHEDULED = "3 SCHEDULED";

        // 参数为PassiveNotification(Forced Active)的Value Change(M Download未确认). Passive Notification的任何变化需ACS确认 
        public const string VALUE_CHANGE = "4 VALUE CHANGE";

        //设备接受到一个作为其他命令的参考的‘Kicked’消息
        public const string KICKED = "5 KICKED";

        //收到连接请求时，但最后的连接请求时的启动通知产生前
        public const string CONNECTION_REQUEST = "6 CONNECTION REQUEST";

        //文件传输完毕
        public const string TRANSFER_COMPLETE = "7 TRANSFER COMPLETE";
        public const string DIALGONSTICS_COMPLETE = "8 DIALGONSTICS COMPLETE";

        /// <summary>
        /// Non-null after construction. It never holds null, because AddEventCode drops null and
        /// parsing always creates new items.
        /// </summary>
        private List<EventStruct> _eventCodes = null;

        public Event()
        {
            this._eventCodes = new List<EventStruct>();
        }

        public EventStruct[] GetEventCodes()
        {
            // ToArray builds a new array, so changing it leaves the stored list alone; the
            // EventStruct items themselves are shared.
            return this._eventCodes.ToArray();
        }

        public void AddEventCode(EventStruct evenCode)
        {
            if (evenCode == null)
                return;
            this._eventCodes.Add(evenCode);
        }

        public void Clear()
        {
            this._eventCodes.Clear();
        }

        public void RemoveEventCode(EventStruct evenCode)
        {
            // EventStruct does not override Equals, so only the same instance is removed, and only
            // its first occurrence.
            this._eventCodes.Remove(evenCode);
        }

        public override void AddThisToBody(XmlElement body, SoapMessageModel soapMessageModel)
        {
            XmlElement eventEle = soapMessageModel.CreateElement(EVENT);

            // Called with the Event element, the item name and the current count before any child
            // is appended. Its return value is not used.
            AbstractMethod.GetArrayTypeAttribute(eventEle, EVENTSTRUCT, this._eventCodes.Count);

            foreach (EventStruct es in this._eventCodes)
            {
                XmlElement esEle = soapMessageModel.CreateElement(EVENTSTRUCT);

                XmlElement codeEle = soapMessageModel.CreateElement(EVENTCODE);
                codeEle.InnerText = es.EvenCode;
                esEle.AppendChild(codeEle);

                XmlElement keyEle = soapMessageModel.CreateElement(COMMANDKEY);
                keyEle.InnerText = es.CommandKey;
                esEle.AppendChild(keyEle);

                eventEle.AppendChild(esEle);
            }

            body.AppendChild(eventEle);
        }

        public override void ParseBodyOfThis(XmlElement body, SoapMessageModel soapMessageModel)
        {
            // Parsed items are appended to the existing list, so call Clear first when reusing an
            // instance. A missing Event element makes ChildNodes throw.
            XmlElement eventEle = GetRequestChildElement(soapMessageModel, body, EVENT);
            XmlNodeList eventNodes = eventEle.ChildNodes;

            foreach (XmlNode n in eventNodes)
            {
                // Skips children that are not EventStruct elements. Each EventStruct must contain
                // both EventCode and CommandKey, or reading InnerText throws.
                if (EVENTSTRUCT.Equals(n.Name) && n is XmlElement)
                {
                    XmlElement codeEle = GetRequestChildElement(soapMessageModel, (XmlElement)n, EVENTCODE);
                    XmlElement keyEle = GetRequestChildElement(soapMessageModel, (XmlElement)n, COMMANDKEY);
                    EventStruct es = new EventStruct(codeEle.InnerText);
                    es.CommandKey = keyEle.InnerText;

                    this._eventCodes.Add(es);
                }
            }
        }
    }
}
