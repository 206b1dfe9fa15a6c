using BelsaRix.Modules.Log;
using MiraLin.DBOP;
using MiraLin.Entity.ActionEvent;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelsaRix.Modules.EventHandle
{    
    public class CallLogHandler
    {
        private const string CALL_ID = "call_id";
        private const string LOCAL_NUMBER = "local_number";
        private const string LOCAL_DISPNAME = "local_displayname";
        private const string REMOTE_NUMBER = "remote_number";
        private const string REMOTE_DISPNAME = "remote_displayname";
        private const string DURATION = "duration";
        private Dictionary<string, List<CallEvent>> _callEventDict = null;

        public CallLogHandler()
        {
            _callEventDict = new Dictionary<string, List<CallEvent>>();
        }

        public void HandleCallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return;

            if (IsInitCallEvent(actionEvent))
            {
                CallEvent callEvent = Parse2CallEvent(actionEvent);
                if (callEvent == null) return;
                if (_callEventDict.ContainsKey(callEvent.Mac))
                {
                    _callEventDict[callEvent.Mac].RemoveAll(x => { return x.LocalNumber == callEvent.LocalNumber && x.RemoteNumber == callEvent.RemoteNumber && x.Type == callEvent.Type; });
                    _callEventDict[callEvent.Mac].Add(callEvent);
                }
                else
                {
                    _callEventDict.Add(callEvent.Mac, new List<CallEvent>() { callEvent });
                }
            }
            else
            {
                CallEvent callEvent = GetCallEvent(actionEvent);
                if (callEvent == null) return;
                var device = Core.Manage.Instance?.GetDeviceByMac(callEvent.Mac);
                if (device == null)
                    return;
                CallEventType type = (CallEventType)Enum.Parse(typeof(CallEventType), actionEvent.EventType);
                CallLogEntity log = new CallLogEntity()
                {
                    Mac = callEvent.Mac,
                    LocalNumber = callEvent.LocalNumber,
                    LocalDispName = callEvent.LocalDispName,
                    RemoteNumber = callEvent.RemoteNumber,
                    RemoteDispName = callEvent.RemoteDispName,
                    CallTime = callEvent.Duration,
                    Duration = actionEvent.Params[DURATION],
                    Type = type == CallEventType.TERMINATE ? callEvent.Type: type,
                    CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                CallLogProxy proxy = new CallLogProxy(device.OwnerId);
                proxy.AddLogs(new List<CallLogEntity>() { log });
            }
        }

        public bool IsCallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return false;
            return Enum.TryParse<CallEventType>(actionEvent.EventType, out CallEventType type);
        }

        public static string GetCallEventUrl(CallEventType type)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("?");
            sb.Append("type=" + type.ToString());
            sb.Append("&mac=$mac");
            switch (type)
            {
                case CallEventType.INCOMING:
                case CallEventType.OUTGOING:
                    sb.Append("&call_id=$call_id");
                    sb.Append("&local_number=$local_number");
                    sb.Append("&local_displayname=$local_displayname");
                    sb.Append("&remote_number=$remote_number");
                    sb.Append("&remote_displayname=$remote_displayname");
                    break;
                case CallEventType.TRANSFER:
                case CallEventType.TERMINATE:
                    sb.Append("&call_id=$call_id");
                    sb.Append("&duration=$duration");
                    break;
                case CallEventType.MISSED:
                    sb.Append("&remote_number=$remote_number");
                    sb.Append("&duration=$duration");
                    break;
            }
            return sb.ToString();
        }

        private CallEvent GetCallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return null;
            if (!_callEventDict.ContainsKey(actionEvent.Mac))
                return null;
            List<CallEvent> list  = _callEventDict[actionEvent.Mac];
            if (list == null || list.Count == 0)
                return null;
            CallEvent cur = null;
            CallEventType eventType = (CallEventType)Enum.Parse(typeof(CallEventType), actionEvent.EventType);
            switch (eventType)
            {
                case CallEventType.TRANSFER:
                case CallEventType.TERMINATE:
                    cur = list.FirstOrDefault(x => { return x.CallId == actionEvent.Params[CALL_ID]; });
                    break;
                case CallEventType.MISSED:
                    cur = list.FirstOrDefault(x => { return x.RemoteNumber == actionEvent.Params[REMOTE_NUMBER] && x.Type == CallEventType.INCOMING; });
                    break;
            }
            list.Remove(cur);
            return cur;
        }

        private CallEvent Parse2CallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null || actionEvent.Params == null)
                return null;
            CallEvent callEvent = new CallEvent();
            callEvent.Mac = actionEvent.Mac;
            callEvent.Type = (CallEventType)Enum.Parse(typeof(CallEventType), actionEvent.EventType);
            callEvent.Duration = actionEvent.CreateTime;
            foreach (KeyValuePair<string, string> pair in actionEvent.Params)
            {
                switch (pair.Key)
                {
                    case CALL_ID:
                        callEvent.CallId = pair.Value;
                        break;
                    case LOCAL_NUMBER:
                        callEvent.LocalNumber = pair.Value;
                        break;
                    case LOCAL_DISPNAME:
                        callEvent.LocalDispName = pair.Value;
                        break;
                    case REMOTE_NUMBER:
                        callEvent.RemoteNumber = pair.Value;
                        break;
                    case REMOTE_DISPNAME:
                        callEvent.RemoteDispName = pair.Value;
                        break;
                }
            }
            return callEvent;
        }

        private bool IsInitCallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return false;
            if (Enum.TryParse<CallEventType>(actionEvent.EventType, out CallEventType type))
            {
                return type == CallEventType.INCOMING || type == CallEventType.OUTGOING;
            }
            return false;
        }
    }
}
