/*
 * Receives raw action-event strings, queues them and processes them on one background thread.
 * NewActionEvent enqueues under a lock and starts the worker when it is not running. The worker
 * dequeues each string and parses its "&"-separated key=value pairs into an ActionEventEntity. It
 * stores the entity through ActionEventProxy, then passes it to CallLogHandler and NetworkHandler
 * when their checks match. ForceStart and ForceStop set _isRunning, which the loop polls, and
 * ReportStatus reports the same flag.
 */
using BelsaRix.Maintain.Monitor;
using MiraLin.Entity.ActionEvent;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web;

namespace BelsaRix.Modules.EventHandle
{
    public class EventHandleService: StatusMonitor
    {
        /// <summary>
        /// Created lazily by GetInstance, which takes no lock.
        /// </summary>
        private static EventHandleService _eventHdlService = null;

        public static EventHandleService GetInstance()
        {
            if (_eventHdlService == null)
                _eventHdlService = new EventHandleService();
            return _eventHdlService;
        }

        /// <summary>
        /// Never creates the instance, so this returns null until GetInstance has been called once.
        /// </summary>
        public static EventHandleService Instance { get { return _eventHdlService; } }

        private ActionEventProxy _actionEventProxy = null;
        private Queue<string> _actionEventQueue = null;
        private Thread _eventHdlThd = null;
        private CallLogHandler _callLogHdl = null;
        private NetworkHandler _networkHdl = null;
        private bool _isRunning = false;

        private EventHandleService()
        {
            _actionEventProxy = new ActionEventProxy();
            _actionEventQueue = new Queue<string>();
            // Created but not started; ForceStart starts it.
            _eventHdlThd = new Thread(new ThreadStart(HandleActionEvent));
            _callLogHdl = new CallLogHandler();
            _networkHdl = new NetworkHandler();
        }

        /// <summary>
        /// Blank or whitespace-only strings are ignored. Any accepted event restarts the worker if
        /// it is stopped, so a ForceStop lasts only until the next event arrives.
        /// </summary>
        public void NewActionEvent(string actionEvent)
        {
            if (actionEvent == null || actionEvent.Trim().Length == 0)
                return;
            if (_actionEventQueue == null)
                _actionEventQueue = new Queue<string>();
            lock (_actionEventQueue)
            {
                _actionEventQueue.Enqueue(actionEvent);
            }
            if (!_isRunning)
                ForceStart();
        }

        /// <summary>
        /// Sleeps 10 ms when idle and another 10 ms after each item, so at most about one event is
        /// handled per 10 ms.
        /// </summary>
        private void HandleActionEvent()
        {
            while (_isRunning)
            {
                if (_actionEventQueue == null || _actionEventQueue.Count == 0)
                {
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
                string actionEvent = null;
                lock (_actionEventQueue)
                {
                    actionEvent = _actionEventQueue.Dequeue();
                }
                if (actionEvent != null)
                {
                    try
                    {
                        ActionEventEntity entity = ParseActionEvent(actionEvent);
                        if (entity != null)
                        {
                            // Every parsed event is stored first, whether or not a handler acts on
                            // it. Exceptions from storing or from the handlers end in the empty
                            // catch, and the loop goes on.
                            _actionEventProxy.AddActionEvents(new List<ActionEventEntity>() { entity });
                            if (_callLogHdl.IsCallEvent(entity))
                                _callLogHdl.HandleCallEvent(entity);
                            if (_networkHdl.IsIpChangeEvent(entity))
                                _networkHdl.HandleIpChange(entity);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                System.Threading.Thread.Sleep(10);
            }
        }

        private ActionEventEntity ParseActionEvent(string actionEvent)
        {
            if (actionEvent == null || actionEvent.Trim().Length == 0)
                return null;
            // Example: "type=IP_CHANGE&mac=$m&foo=1" gives EventType IP_CHANGE, Mac "$m" and
            // Params {foo: "1"}.
            string[] items = actionEvent.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            if (items != null && items.Length > 0)
            {
                ActionEventEntity entity = new ActionEventEntity();
                foreach (string item in items)
                {
                    // RemoveEmptyEntries plus the exact-length check skips pieces like "a", "a="
                    // and "a=b=c".
                    String[] pair = item.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                    if (pair == null || pair.Length != 2)
                    {
                        continue;
                    }
                    try
                    {
                        switch (pair[0])
                        {
                            case "type":
                                entity.EventType = pair[1];
                                break;
                            case "mac":
                                entity.Mac = pair[1];
                                break;
                            case "createTime":
                                entity.CreateTime = pair[1];
                                break;
                            default:
                                if (entity.Params == null)
                                    entity.Params = new Dictionary<string, string>();
                                // Dictionary.Add throws on a repeated key; the catch below then
                                // discards the whole event by returning null.
                                entity.Params.Add(pair[0], pair[1]);
                                break;
                        }
                    }
                    catch
                    {
                        return null;
                    }
                }
                return entity;
            }
            return null;
        }

        /// <summary>
        /// ClassName is read by reflection, so it follows a rename of this class.
        /// </summary>
        public ModuleStatus ReportStatus()
        {
            ModuleStatus status = new ModuleStatus();
            status.ClassName = System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.FullName;
            status.ModuleName = "Action Event Server";
            status.Enable = _isRunning;
            return status;
        }

        public bool InRunning()
        {
            return _isRunning;
        }

        /// <summary>
        /// Does nothing while already running. After ForceStop has nulled the thread, a fresh
        /// Thread is created, since a started Thread cannot be started again.
        /// </summary>
        public bool ForceStart()
        {
            if (_isRunning)
                return _isRunning;
            _isRunning = true;
            if (_eventHdlThd == null)
                _eventHdlThd = new Thread(new ThreadStart(HandleActionEvent));
            _eventHdlThd.Start();
            return _isRunning;
        }

        /// <summary>
        /// Always returns true, because _isRunning has just been cleared.
        /// </summary>
        public bool ForceStop()
        {
            _isRunning = false;
            if (_eventHdlThd != null)
            {
                _eventHdlThd.Abort();
                _eventHdlThd = null;
            }
            return !_isRunning;
        }
    }
}
