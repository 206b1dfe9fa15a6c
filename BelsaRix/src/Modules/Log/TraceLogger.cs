/*
 * Queues device trace events and writes them to storage for each owner from one background thread.
 * The Trace overloads enqueue an entity under a lock and call TraceLogServer.Start, which starts
 * the worker or restarts it when it seems dead. The worker dequeues each event, fills a missing
 * owner from the device MAC, drops repeats for a MAC within 3 seconds except SendLog events, and
 * writes in batches grouped by owner. The queue is static and shared by all callers, and the
 * server is one instance created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MiraLin.Entity.Log;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using BelsaRix.Utils;

namespace BelsaRix.Modules.Log
{
    public class TraceLogger
    {
        /// <summary>
        /// Shared producer/consumer queue; the Trace overloads and DeQueue lock on the queue object
        /// itself.
        /// </summary>
        private static Queue<TraceLogEntity> _logQueue = new Queue<TraceLogEntity>();

        /// <summary>
        /// Uses the current culture's short date format, so the result depends on that culture;
        /// only '/' separators are removed.
        /// </summary>
        public static string GetCurrentDate()
        {
            string date = System.DateTime.Now.ToShortDateString().ToString();
            date = date.Replace("/", "");
            return date;
        }

        /// <summary>
        /// Blank MACs are dropped. Each call also pokes the server, which sleeps 1 ms during its
        /// health check when already running.
        /// </summary>
        public static void Trace(string mac, TraceLogType type)
        {
            if (mac == null || mac.Trim().Length == 0)
                return;
            TraceLogEntity log = new TraceLogEntity();
            log.Mac = mac;
            log.Type = type;
            lock (_logQueue)
            {
                _logQueue.Enqueue(log);
            }
            TraceLogServer.GetInstance().Start();
        }
        public static void Trace(string ownerId, string mac, string remark, TraceLogType type)
        {
            if (mac == null || mac.Trim().Length == 0)
                return;
            TraceLogEntity log = new TraceLogEntity();
            log.Mac = mac;
            log.OwnerId = ownerId;
            log.Remark = remark;
            log.Type = type;
            lock (_logQueue)
            {
                _logQueue.Enqueue(log);
            }
            TraceLogServer.GetInstance().Start();
        }
        public static void Trace(string mac, string remark, TraceLogType type)
        {
            if (mac == null || mac.Trim().Length == 0)
                return;
            TraceLogEntity log = new TraceLogEntity();
            log.Mac = mac;
            log.Remark = remark;
            log.Type = type;
            lock (_logQueue)
            {
                _logQueue.Enqueue(log);
            }
            TraceLogServer.GetInstance().Start();

        } 

        /// <summary>
        /// Returns null when the queue is empty. Count is checked before the lock is taken, so the
        /// catch turns a queue emptied between the check and Dequeue into a null result.
        /// </summary>
        public static TraceLogEntity DeQueue()
        {
            if (_logQueue != null && _logQueue.Count > 0)
            {
                lock (_logQueue)
                {
                    try
                    {
                        return _logQueue.Dequeue();
                    }
                    catch
                    {

                    }
                }
            }
            return null;
        }
        internal static int CountPending()
        {
            return _logQueue.Count;
        }      
    }

    /// <summary>
    /// Single host for the trace worker thread. _gCount is the worker's heartbeat, and _gWaitCount
    /// counts consecutive failed health checks in Start.
    /// </summary>
    public class TraceLogServer : StatusMonitor
    {
        public static TraceLogServer GetInstance()
        {
            if (_logServer == null)
                _logServer = new TraceLogServer();
            return _logServer;
        }
        public static TraceLogServer Instance
        {
            get { return _logServer; }
        }

        private int _gCount = 0;
        private int _gWaitCount = 0;
        private bool _isRunning = false;
        private Thread _procThd = null;

        private static TraceLogServer _logServer = null;
        /// <summary>
        /// Creating the instance starts the worker at once. With _isRunning false, Start skips the
        /// health check, discards the unstarted thread and starts a fresh one.
        /// </summary>
        private TraceLogServer()
        {
            _procThd = new Thread(HandleLog);
            _isRunning = false;
            Start();
        }
        public void Start()
        {
            // The worker bumps _gCount every loop; if it has not moved within 1 ms and the thread
            // is no longer alive for more than 10 calls in a row, it is taken as dead and restarted.
            if (_isRunning)
            {
                int lastCount = _gCount;
                Thread.Sleep(1);
                Thread thd = _procThd;
                if (_gCount != lastCount || (thd != null && thd.IsAlive))
                {
                    _gWaitCount = 0;
                    return;  //还在跑
                }
                else//线程发生异常
                {
                    _gWaitCount++;
                    if (_gWaitCount > 10)
                    {
                        _isRunning = false;
                        _gWaitCount = 0;
                    }
                    else
                    {
                        return;
                    }
                }
            }

            // Restart path: any existing thread is aborted and dropped before a new one is created
            // and started. Exceptions here are swallowed, which leaves _isRunning true.
            try
            {
                Stop();//结束现有的
                _isRunning = true;
                if (_procThd == null)
                    _procThd = new Thread(HandleLog);
                if (_procThd.ThreadState == ThreadState.Unstarted || _procThd.ThreadState == ThreadState.Stopped)
                    _procThd.Start();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Clearing _isRunning ends the worker loop at its next check. The thread is also aborted
        /// at once and the reference cleared, so the next Start creates a new thread.
        /// </summary>
        public void Stop()
        {
            _isRunning = false;
            if (_procThd != null)
            {
                try
                {
                    _procThd.Abort();
                }
                catch
                {

                }
                finally
                {
                    _procThd = null;
                }
            }
        }

        /// <summary>
        /// count rises on every pass, including empty polls and dropped logs. The batch is written
        /// only when a kept log reaches the end of a pass with count at 100 or more. A batch can
        /// therefore hold fewer than 100 logs, and kept logs wait in logDict until such a pass.
        /// </summary>
        private void HandleLog()
        {
            const int MAX_ITEMS = 100;
            int count = 0;
            Dictionary<string, List<TraceLogEntity>> logDict = new Dictionary<string, List<TraceLogEntity>>();
            Dictionary<string, string> logTimeDict = new Dictionary<string, string>();
            while (_isRunning)
            {
                // Heartbeat read by Start; it wraps from 10000 back to 1.
                _gCount++;
                if (_gCount > 10000)
                    _gCount = 1;

                TraceLogEntity log = TraceLogger.DeQueue();
                count++;
                if (log == null)
                {
                    Thread.Sleep(1);
                    continue;
                }
                // The owner comes from the entity or else from the MAC's device. Logs with no
                // owner found are dropped.
                if (log.OwnerId == null || log.OwnerId.Trim().Length == 0)
                    log.OwnerId = DeviceUtil.GetOwnerIdByMac(log.Mac);
                if (log.OwnerId == null)              
                {
                    continue;
                }
                if (logTimeDict == null)
                    logTimeDict = new Dictionary<string, string>();
                // Per-MAC throttle: the first log for a MAC sets its reference time. A later
                // non-SendLog log is kept only when it is 3 or more seconds after that time, and
                // it then becomes the new reference: kept at 0 s, dropped at 2 s, kept at 3 s.
                // SendLog logs are always kept and leave the reference unchanged.
                if (logTimeDict.Keys == null || !logTimeDict.Keys.Contains(log.Mac))
                    logTimeDict.Add(log.Mac, log.CreateTime);
                else
                {
                    if(log.Type != TraceLogType.SendLog)
                    {
                        DateTime lastTime = DateTime.Parse(logTimeDict[log.Mac]);
                        DateTime currentTime = DateTime.Parse(log.CreateTime);
                        if ((currentTime - lastTime).TotalSeconds >= 3)
                            logTimeDict[log.Mac] = log.CreateTime;
                        else
                            continue;//3秒内忽略
                    }                  
                }
                    
                if (logDict == null)
                    logDict = new Dictionary<string, List<TraceLogEntity>>();
                if (logDict.Keys == null || !logDict.Keys.Contains(log.OwnerId))
                    logDict.Add(log.OwnerId, new List<TraceLogEntity>() { log });
                else
                    logDict[log.OwnerId].Add(log);
                if (count >= MAX_ITEMS)
                {
                    Record(logDict);
                    count = 0;
                    logDict.Clear();
                    logDict = new Dictionary<string, List<TraceLogEntity>>();
                }
            }
        }
        /// <summary>
        /// One proxy per owner key, so each owner's logs go to that owner's store in a single
        /// AddLogs call.
        /// </summary>
        private void Record(Dictionary<string, List<TraceLogEntity>> logDict)
        {
            if (logDict == null || logDict.Count == 0)
                return;
            foreach (KeyValuePair<string, List<TraceLogEntity>> kvp in logDict)
            {
                TraceLogProxy proxy = new TraceLogProxy(kvp.Key);
                proxy.AddLogs(kvp.Value);
            }
        }
        

        /// <summary>
        /// Enable mirrors _isRunning, and PendingSize is the current queue length.
        /// </summary>
        public ModuleStatus ReportStatus()
        {
            ModuleStatus status = new ModuleStatus();
            status.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            status.ModuleName = LangHelper.GetLangByKey(null, "HS_TRACELOG_SRV", "");
            status.Enable = _isRunning;
            status.PendingSize = TraceLogger.CountPending();
            return status; ;
        }

        public bool InRunning()
        {
            return _isRunning;
        }

        /// <summary>
        /// Both force methods report the running flag as it stands after the call.
        /// </summary>
        public bool ForceStart()
        {
            Start();
            return _isRunning;
        }
        public bool ForceStop()
        {
            Stop();
            return !_isRunning;
        }
    }
}
