/*
 * Holds the session state for one device (CPE): a queue of methods waiting to be sent to it, and a
 * map of sent requests still waiting for the device's answer. Requests enter both the queue and
 * the map; responses the server owes the device enter only the queue, at its head. DoAcsMethods
 * takes one method from the head per call and writes it to the HTTP response. RevAndConfirmMethod
 * routes each method that arrives from the device: an answer to a pending request is confirmed and
 * parsed, and anything else is treated as a request from the device. _lastTime, refreshed on every
 * incoming method, lets the manager drop idle sessions.
 */
using BelsaRix.AcsServer.Model;
using BelsaRix.Config;
using BelsaRix.Controllers;
using BelsaRix.Modules.Log;
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BelsaRix.AcsServer.Control
{
    public class AcsProcessControl
    {
        private LinkedList<AbstractMethod> requestMethodList = null; //CPE请求方法队列
        private Dictionary<String, AcsConfirmMethod> confirmMethodMap = null;   //请求队列中已确认的方法      primaryKey  acs:requestId cpe:methodId
        private readonly object _confirmLock = new object();              //confirmMethodMap is used from request and reply threads
        private int _maxEnvelopes = 0;                                   //ACS可接收具有多条方法的信息最大数  acs从inform中获得
        private long _gRequestId = 0;                                    //ackRequest自增长编号，确保唯一
        private ResponseParse _responseParse = null;



        public string Mac { get; set; }
        public string CpeId { get; set; }//primaryKey
        public string UrnCwmpVersion { get; set; }
        /// <summary>
        /// A value of zero or less is stored as 1, so at least one method per envelope is always
        /// allowed.
        /// </summary>
        public int MaxEnvelopes
        {
            get
            {
                return _maxEnvelopes;
            }
            set
            {
                if (value > 0)
                    _maxEnvelopes = value;
                else
                    _maxEnvelopes = 1;
            }
        }
        public Inform DeviceInform { get; set; }

        /// <summary>
        /// Set at construction and on every RevAndConfirmMethod call; IsTimeout measures idleness
        /// from it.
        /// </summary>
        private int _lastTime = 0;

        public AcsProcessControl(string cpeId, string urnCwmpVersion)
            : this(cpeId, urnCwmpVersion, 1)
        {

        }

        public AcsProcessControl(string cpeId, string urnCwmpVersion, int maxEnvelopes)
        {
            if(cpeId == null || urnCwmpVersion == null)
            {
                throw new ArgumentNullException();
            }
            _lastTime = TimeUtil.CurrentTimeStamp;
            CpeId = cpeId;
            UrnCwmpVersion = urnCwmpVersion;
            MaxEnvelopes = maxEnvelopes;
            requestMethodList = new LinkedList<AbstractMethod>();
            confirmMethodMap = new Dictionary<string, AcsConfirmMethod>();
        }

        /// <summary>
        /// Both collections become null, so the pending counts report 0 and RevAndConfirmMethod
        /// finds no record, sending every later method to RevCPERequestMethod.
        /// </summary>
        public  void Clear()
        {
            if (requestMethodList != null)
            {
                requestMethodList.Clear();
                requestMethodList = null;
            }
            lock (_confirmLock)
            if (confirmMethodMap != null)
            {
                confirmMethodMap.Clear();
                confirmMethodMap = null;
            }
        }

        public ResponseParse GetResponseParse()
        {
            return _responseParse;
        }

        /// <summary>
        /// True after more than 210 TimeUtil.CurrentTimeStamp units without an incoming method;
        /// AcsProcessControlManager drops such sessions.
        /// </summary>
        public Boolean IsTimeout()
        {
            return ((TimeUtil.CurrentTimeStamp - _lastTime) > 210);
        }

        /// <summary>
        /// Also hands this control to the parser's IRespHandle so its handlers can reach this
        /// session; a null argument throws NullReferenceException at the second line.
        /// </summary>
        public void SetResponseParse(ResponseParse responseParse)
        {
            _responseParse = responseParse;
            responseParse.IRespHandle.SetAcsProcessControl(this);
        }

        public void AddAcsRequestMethod(AbstractMethod method)
        {
            AddAcsRequestMethod(method, null);
        }

        /// <summary>
        /// Each call adds 2 to the counter and appends it to the given prefix; with mac "AB" the
        /// first two calls return "AB2" and "AB4".
        /// </summary>
        public String GetRequestId(String mac)
        {
            _gRequestId += 2;
            return mac + _gRequestId;
        }

        public int PendingRequestMethodNum
        {
            get
            {
                if (requestMethodList == null)
                    return 0;
                return requestMethodList.Count;
            }
        }

        public int PendingConfirmMethodNum
        {
            get
            {
                if (confirmMethodMap == null)
                    return 0;
                return confirmMethodMap.Count;
            }
        }

        /// <summary>
        /// Puts the method at the head, so the next DoAcsMethods call sends it before anything
        /// already queued, and registers it for confirmation.
        /// </summary>
        public void AddFirstAcsRequestMethod(AbstractMethod method, Object attachObj)
        {
            if (method == null)
                return;
            lock(requestMethodList)
            {
                requestMethodList.AddFirst(method);
            }
            lock (_confirmLock)
                confirmMethodMap.Add(method.RequestId, new AcsConfirmMethod(method, attachObj));
        }

        /// <summary>
        /// Appends at the tail and registers it for confirmation; any exception is swallowed,
        /// including ArgumentException from a RequestId already in the map.
        /// </summary>
        public void AddAcsRequestMethod(AbstractMethod method, Object attachObj)
        {
            if (method == null)
                return;
            try
            {
                lock (requestMethodList)
                {
                    requestMethodList.AddLast(method);
                }
                lock (_confirmLock)
                    confirmMethodMap.Add(method.RequestId, new AcsConfirmMethod(method, attachObj));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Head insertion without a confirmation record; the list is recreated if Clear nulled it.
        /// </summary>
        public void AddAcsResponseMethod(AbstractMethod method)
        {
            if (method == null)
                return;
            if (requestMethodList == null)
                requestMethodList = new LinkedList<AbstractMethod>();
            lock(requestMethodList)
            {
                requestMethodList.AddFirst(method);
            }
        }

        /// <summary>
        /// Returns true only when the method answers a pending request; the record is then
        /// confirmed, parsed and removed. Any other method is passed to ResponseParse as a request
        /// from the device.
        /// </summary>
        public Boolean RevAndConfirmMethod(AbstractMethod method)
        {
            _lastTime = TimeUtil.CurrentTimeStamp;
            if (method == null)
                return false;
            AcsConfirmMethod confirmMethod = null;
            lock (_confirmLock)
                if (confirmMethodMap != null)
                    confirmMethodMap.TryGetValue(method.RequestId, out confirmMethod);
            if (confirmMethod != null)
            {
                confirmMethod.SetResponseMethod(method);
                if (_responseParse != null)
                {
                    _responseParse.ParseCPEResponseMethod(confirmMethod);
                }
                // The map may have been nulled by Clear between the lookup and this point; the
                // resulting exception is ignored.
                try
                {
                    lock (_confirmLock)
                        confirmMethodMap.Remove(method.RequestId);
                }
                catch
                {

                }
                return true;
            }
            else
            {
                RevCPERequestMethod(method);
                return false;
            }
        }

        private void RevCPERequestMethod(AbstractMethod method)
        {
            if (_responseParse != null)
            {
                _responseParse.ParseCPERequestMethod(method);
            }
        }

        public Boolean RemoveConfirmMethod(string requestId)
        {
            if (requestId == null)
                return false;
            else
            {
                lock (_confirmLock)
                    return confirmMethodMap.Remove(requestId);
            }
        }

        /// <summary>
        /// Removes the first queued method with this RequestId together with its confirmation
        /// record. Returns false when the method is not queued, even if a confirmation record
        /// exists.
        /// </summary>
        public Boolean RemoveMethod(string requestId)
        {
            if (requestId == null)
                return false;
            else
            {
                AbstractMethod removeMedthod = null;
                lock(requestMethodList)
                {
                    foreach (AbstractMethod value in requestMethodList)
                    {
                        if (value.RequestId == requestId)
                        {
                            removeMedthod = value;
                            break;
                        }
                    }
                    if (removeMedthod != null)
                    {
                        requestMethodList.Remove(removeMedthod);
                        RemoveConfirmMethod(removeMedthod.RequestId);
                        return true;
                    }
                }
                return false;
            }
        }

        public void DoAcsMethods(HttpResponseBase response)
        {
            // Nothing is written, so the HTTP reply carries an empty body.
            if (requestMethodList == null || requestMethodList.Count == 0)
            {
                //发送200响应码
                Modules.Log.Logger.Trace("ResponseEmptyDebug", "AcsProcessControl DoAcsMethods 001", LogType.DEBUG);
                return;
            }
            else
            {
                int tempMaxEnvelopes = MaxEnvelopes;
                if(MaxEnvelopes > requestMethodList.Count)
                {
                    tempMaxEnvelopes = requestMethodList.Count;
                }
                // The queue-size clamp above is replaced by 1, so each call writes exactly one
                // method, and that method always gets HoldReqs false.
                tempMaxEnvelopes = 1;
                for (int i = 0; i < tempMaxEnvelopes; i++)
                {
                    AbstractMethod method = null;
                    lock(requestMethodList)
                    {
                        if(requestMethodList != null && requestMethodList.First != null)
                        {
                            method = requestMethodList.First.Value;
                            requestMethodList.RemoveFirst();
                        }
                    }
                    // An InformResponse carries this session's MaxEnvelopes back to the device.
                    if (method is InformResponse)
                    {
                        ((InformResponse)method).MaxEnvelopes = MaxEnvelopes;
                    }
                    if (method != null)
                    {
                        method.Acs2CpeEnv = true;
                        if (i + 1 == tempMaxEnvelopes)
                        {//最后一条方法
                            method.HoldReqs = false;
                        }
                        else
                        {
                            method.HoldReqs = true;
                        }
                        // The method is recorded as Sent before it is serialized, under its
                        // RequestId.
                        FollowStatus.GetInstance().UpdateStatus(method.RequestId, "Sent", null);
                        method.SetUrnCwmpVersion(UrnCwmpVersion);
                        method.WriteTo(response);
                    }
                    else
                        Modules.Log.Logger.Trace("ResponseEmptyDebug", "AcsProcessControl DoAcsMethods 002", false, LogType.WARN);
                }
            }
        }
    }
}
