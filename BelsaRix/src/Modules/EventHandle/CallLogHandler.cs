/*
 * Turns call-related action events into call log records. INCOMING and OUTGOING events are parsed
 * into pending CallEvent records kept per device MAC. A later TRANSFER, TERMINATE or MISSED event
 * for the same MAC finds and removes its matching pending record, then writes one CallLogEntity
 * through CallLogProxy for the device's owner. GetCallEventUrl builds the query-string templates
 * whose parameter names are the keys read back here. The pending dictionary is plain instance
 * state with no locking; EventHandleService calls into it from its one worker thread.
 */
using BelsaRix.Modules.Log;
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
        /// <summary>
        /// Parameter keys; they must match the names written by GetCallEventUrl and parsed into
        /// ActionEventEntity.Params.
        /// </summary>
        private const string CALL_ID = "call_id";
        private const string LOCAL_NUMBER = "local_number";
        private const string LOCAL_DISPNAME = "local_displayname";
        private const string REMOTE_NUMBER = "remote_number";
        private const string REMOTE_DISPNAME = "remote_displayname";
        private const string DURATION = "duration";
        /// <summary>
        /// Pending start events keyed by MAC. A new start event replaces any older entry with the
        /// same local number, remote number and type, so each list holds at most one entry per such
        /// combination.
        /// </summary>
        private Dictionary<string, List<CallEvent>> _callEventDict = null;

        public CallLogHandler()
        {
            _callEventDict = new Dictionary<string, List<CallEvent>>();
        }

        public void HandleCallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return;

            // Start events are only stored; every other call event closes a stored one and
            // produces a log entry.
            if (IsInitCallEvent(actionEvent))
            {
                CallEvent callEvent = Parse2CallEvent(actionEvent);
                if (callEvent == null) return;
                if (_callEventDict.ContainsKey(callEvent.Mac))
                {
                    // Example: two INCOMING events from 100 to 200 on one MAC leave only the
                    // second in the list, so a later MISSED or TERMINATE can only match the newest
                    // one.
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
                // GetCallEvent has already removed the pending record, so when the device or the
                // manager is missing the record is dropped without a log.
                var device = Core.Manage.Instance?.GetDeviceByMac(callEvent.Mac);
                if (device == null)
                    return;
                // GetCallEvent parsed the same string a moment ago, so only a valid CallType name
                // reaches this line.
                CallType type = (CallType)Enum.Parse(typeof(CallType), actionEvent.EventType);
                // CallTime takes the stored Duration, which holds the start event's CreateTime;
                // Duration comes from the closing event's duration parameter. A TERMINATE keeps
                // the original INCOMING or OUTGOING type, while TRANSFER and MISSED are logged
                // under their own type.
                CallLogEntity log = new CallLogEntity()
                {
                    Mac = callEvent.Mac,
                    LocalNumber = callEvent.LocalNumber,
                    LocalDispName = callEvent.LocalDispName,
                    RemoteNumber = callEvent.RemoteNumber,
                    RemoteDispName = callEvent.RemoteDispName,
                    CallTime = callEvent.Duration,
                    Duration = actionEvent.Params[DURATION],
                    Type = type == CallType.TERMINATE ? callEvent.Type: type,
                    CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                // The log is stored under the device owner's id.
                CallLogProxy proxy = new CallLogProxy(device.OwnerId);
                proxy.AddLogs(new List<CallLogEntity>() { log });
            }
        }

        /// <summary>
        /// True for any CallType name, including the start types. Enum.TryParse also accepts
        /// numeric strings such as "1".
        /// </summary>
        public bool IsCallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return false;
            return Enum.TryParse<CallType>(actionEvent.EventType, out CallType type);
        }

        /// <summary>
        /// Builds a template such as
        /// "?type=MISSED&amp;mac=$mac&amp;remote_number=$remote_number&amp;duration=$duration".
        /// Each name is followed by a $-prefixed placeholder. CallType values without a case get
        /// only type and mac.
        /// </summary>
        public static string GetCallEventUrl(CallType type)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("?");
            sb.Append("type=" + type.ToString());
            sb.Append("&mac=$mac");
            switch (type)
            {
                case CallType.INCOMING:
                case CallType.OUTGOING:
                    sb.Append("&call_id=$call_id");
                    sb.Append("&local_number=$local_number");
                    sb.Append("&local_displayname=$local_displayname");
                    sb.Append("&remote_number=$remote_number");
                    sb.Append("&remote_displayname=$remote_displayname");
                    break;
                case CallType.TRANSFER:
                case CallType.TERMINATE:
                    sb.Append("&call_id=$call_id");
                    sb.Append("&duration=$duration");
                    break;
                case CallType.MISSED:
                    sb.Append("&remote_number=$remote_number");
                    sb.Append("&duration=$duration");
                    break;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds and removes the pending start event that a closing event refers to. For any other
        /// event type cur stays null, and List.Remove(null) leaves the list unchanged.
        /// </summary>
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
            CallType eventType = (CallType)Enum.Parse(typeof(CallType), actionEvent.EventType);
            switch (eventType)
            {
                case CallType.TRANSFER:
                case CallType.TERMINATE:
                    // If the call_id key is missing, the indexer throws KeyNotFoundException, and
                    // the exception propagates to the caller.
                    cur = list.FirstOrDefault(x => { return x.CallId == actionEvent.Params[CALL_ID]; });
                    break;
                case CallType.MISSED:
                    // A missed call can only close an INCOMING entry. FirstOrDefault takes the
                    // earliest match in insertion order.
                    cur = list.FirstOrDefault(x => { return x.RemoteNumber == actionEvent.Params[REMOTE_NUMBER] && x.Type == CallType.INCOMING; });
                    break;
            }
            list.Remove(cur);
            return cur;
        }

        /// <summary>
        /// Unknown parameter keys are ignored. Duration is filled with the event's CreateTime
        /// string, and HandleCallEvent later logs it as CallTime.
        /// </summary>
        private CallEvent Parse2CallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null || actionEvent.Params == null)
                return null;
            CallEvent callEvent = new CallEvent();
            callEvent.Mac = actionEvent.Mac;
            callEvent.Type = (CallType)Enum.Parse(typeof(CallType), actionEvent.EventType);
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

        /// <summary>
        /// Only INCOMING and OUTGOING open a call; an unparsable type returns false.
        /// </summary>
        private bool IsInitCallEvent(ActionEventEntity actionEvent)
        {
            if (actionEvent == null)
                return false;
            if (Enum.TryParse<CallType>(actionEvent.EventType, out CallType type))
            {
                return type == CallType.INCOMING || type == CallType.OUTGOING;
            }
            return false;
        }
    }
}
