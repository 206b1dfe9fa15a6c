/*
 * Runs two background threads that turn queued device log lines into stored log entities.
 * HandleLog drains EgsLogger's queue. Record splits each line, resolves the device's owner and the
 * card holder's name through in-memory caches, and adds the entity to _egsLogDict under its owner
 * id. UpdateEgsLogs writes each owner's list through EgsLogProxy and clears the dictionary every
 * so often. Both threads loop while Running is true, so Start sets it before starting them and
 * Stop clears it before aborting them. GetInstance creates the single instance, which starts
 * itself; EgsLogger calls it after each enqueue.
 */
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MiraLin.Entity.Card;
using MiraLin.Entity.User;
using BelsaRix.Utils;

namespace BelsaRix.Modules.Log
{
    public class EgsLogServer : StatusMonitor
    {
        /// <summary>
        /// Filled by the first GetInstance call; Instance returns it, or null before that call.
        /// </summary>
        private static EgsLogServer _logServer = null;

        private const int UPDATE_INTERVAL = 10000;   //更新日志文件的间隔
        public bool Running
        {
            get;
            private set;
        }
        private Thread _procThd = null;

        private Dictionary<string, string> _ownDict = null;//mac对ownerId的字典
        /// <summary>
        /// Keys are "ownerId|number", so the same card number under two owners is cached
        /// separately.
        /// </summary>
        private Dictionary<string, string> _cardInfoDict = null;   //卡号对名称的字典
        private DeviceProxy _devProxy = null; //数据库操作对象

        /// <summary>
        /// 需要保存的日志字典 [ownerId,日志列表]
        /// </summary>
        private Dictionary<string, List<EgsLogEntity>> _egsLogDict = null;
        private Thread _updateThd = null;

        /// <summary>
        /// Start first calls Stop, which aborts and nulls both threads created here, so Start
        /// always starts freshly built Thread objects.
        /// </summary>
        private EgsLogServer()
        {
            _ownDict = new Dictionary<string, string>();
            _cardInfoDict = new Dictionary<string, string>();
            _devProxy = new DeviceProxy();
            _egsLogDict = new Dictionary<string, List<EgsLogEntity>>();
            _updateThd = new Thread(UpdateEgsLogs);
            _procThd = new Thread(HandleLog);
            Running = false;
            Start();
        }

        /// <summary>
        /// 获得EgsLogServer的一个实例
        /// </summary>
        /// <returns></returns>
        public static EgsLogServer GetInstance()
        {
            // The constructor starts the worker threads, so the first call here also starts the
            // service.
            if (_logServer == null)
                _logServer = new EgsLogServer();
            return _logServer;
        }

        /// <summary>
        /// 获得本单例对象
        /// </summary>
        public static EgsLogServer Instance
        {
            get { return _logServer; }
        }

        /// <summary>
        /// 开始读取egs日志缓存，写入数据库
        /// </summary>
        public void Start()
        {
            // While running, Start returns at once, so calling it after each enqueue costs only
            // this check.
            if (Running) return;

            // A started Thread cannot be started again; Stop nulls both fields so new threads are
            // built below.
            Stop();

            try
            {
                // Set before the threads start, or their while (Running) loops would exit at once.
                Running = true;
                if (_procThd == null)
                    _procThd = new Thread(HandleLog);
                _procThd.Start();

                if (_updateThd == null)
                    _updateThd = new Thread(UpdateEgsLogs);
                _updateThd.Start();
            }
            catch (Exception ex)
            {
                Logger.Trace("SystemMonitor", "EgsLogServer Start, Error: " + ex.Message + Environment.NewLine + "［InnerException］" + ex.InnerException + Environment.NewLine + "［Source］" + ex.Source + Environment.NewLine + "［TargetSite］" + ex.TargetSite + Environment.NewLine + "［StackTrace］" + ex.StackTrace, true, Config.LogType.WARN);
                // Clearing Running lets the next Start call try again.
                Running = false;
            }
        }

        /// <summary>
        /// 停止日志服务
        /// </summary>
        public void Stop()
        {
            Running = false;
            if (_procThd != null)
            {
                // Abort ends the loop even during Sleep; the nulled fields make the next Start
                // build new threads.
                _procThd.Abort();
                _procThd = null;
            }

            if (_updateThd != null)
            {
                _updateThd.Abort();
                _updateThd = null;
            }
        }

        /// <summary>
        /// 添加日志到数据库中，带缓冲池
        /// </summary>
        private void UpdateEgsLogs()
        {
            // Counts one-second waits while entries are pending; the flush runs after 11 such
            // waits, about 11 s after the first pending entry. The counter is not reset while the
            // dictionary is empty, so waits from earlier rounds count toward the next flush.
            int suspended = 0;  //挂起次数

            while (Running)
            {
                if (_egsLogDict == null || _egsLogDict.Count == 0)
                {
                    Thread.Sleep(1);
                }
                else if (suspended > 10)
                {
                    // Record locks the same dictionary, so no entity is added while the lists are
                    // written and cleared.
                    lock (_egsLogDict)
                    {
                        foreach (KeyValuePair<string, List<EgsLogEntity>> record in _egsLogDict)
                        {
                            // One proxy per owner id; each owner's whole list is written in one
                            // AddLogs call.
                            EgsLogProxy egsLogProxy = new EgsLogProxy(record.Key);
                            egsLogProxy.AddLogs(record.Value);
                        }

                        _egsLogDict.Clear();
                    }

                    suspended = 0;
                }
                else
                {
                    suspended++;
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// 处理egs日志，写入数据库
        /// </summary>
        private void HandleLog()
        {
            while (Running)
            {
                // Polls without blocking and sleeps 1 ms when the queue is empty.
                EgsLog log = EgsLogger.DeQueue();
                if (log == null)
                {
                    Thread.Sleep(1);
                    continue;
                }
                else
                {
                    try
                    {
                        // An exception from one line is swallowed and that line is dropped, so the
                        // loop keeps running.
                        Record(log);//记录日志
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 获得某个设备的ownerId，有缓存
        /// [缺陷]设备注销情况，或者设备所属owner移除情况下，会存在脏数据
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        private string GetOwnerIdByMac(string mac)
        {
            if (_ownDict != null)
            {
                // A cached owner id is returned without checking the device again.
                if (_ownDict.Keys != null && _ownDict.Keys.Contains(mac))
                    return _ownDict[mac];
            }

            // Only non-blank owner ids are cached. A null or blank result gives null, and Record
            // then drops the log.
            string ownerId = DeviceUtil.GetOwnerIdByMac(mac);
            if (ownerId != null && ownerId.Trim().Length > 0)
            {
                try
                {
                    // Dictionary.Add throws if the key is already present; the empty catch ignores
                    // that and keeps the existing entry.
                    _ownDict.Add(mac, ownerId);
                }
                catch { }
                return ownerId;
            }
            return null;
        }

        /// <summary>
        /// 获得卡号的名称
        /// state:20061002-record card info from cache and from data.
        /// </summary>
        /// <param name="number">卡号</param>
        /// <returns></returns>
        public string GetCardNameByNumber(string number, string ownerId)
        {
            // For example, owner "o1" and card "123" give the key "o1|123".
            string cacheKey = ownerId + "|" + number;
            if (_cardInfoDict != null)
            {
                if (_cardInfoDict.Keys != null && _cardInfoDict.Keys.Contains(cacheKey))
                    return _cardInfoDict[cacheKey];
            }

            //usercard
            GenCardProxy genCardProxy = new GenCardProxy(ownerId);
            // User cards are checked first. The name is the card's Name, replaced by the linked
            // user's UserName when the card has a UserId and that user is found.
            GenCardEntity genCard = genCardProxy.GetCardByCardId(number);
            if (genCard != null)
            {
                string name = genCard.Name;
                if (genCard.UserId != null)
                {
                    UserProxy userProxy = new UserProxy(ownerId);
                    UserEntity user = userProxy.GetUserById(genCard.UserId);
                    if (user != null)
                        name = user.UserName;
                }

                //将cardinfo加入缓存
                try
                {
                    _cardInfoDict.Add(cacheKey, name);
                }
                catch { }
                return name;
            }
            else
            {
                // Falls back to admin cards; a number found in neither gives null, and that miss
                // is not cached, so the next lookup queries again.
                AdminCardProxy adminCardProxy = new AdminCardProxy(ownerId);
                AdminCardEntity adminCard = adminCardProxy.GetCardByCardId(number);
                if (adminCard != null)
                {
                    try
                    {
                        _cardInfoDict.Add(cacheKey, adminCard.Name);
                    }
                    catch { }
                    return adminCard.Name;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 记录日志信息
        /// </summary>
        /// <param name="egslog"></param>
        private void Record(EgsLog egslog)
        {
            // At least six comma-separated fields are needed; field 0 is not used, and fields 1–5
            // become Result, CreateTime, Operator, CardNumber and AccessType. For example,
            // "x,OK,t,op,123,in" stores Result "OK" and CardNumber "123".
            string[] logArr = egslog.LogContent.Split(',');
            if (logArr == null || logArr.Length < 6)
                return;

            // Lines from devices with no resolvable owner are dropped.
            string ownerId = GetOwnerIdByMac(egslog.Mac);
            if (ownerId == null)
                return;

            EgsLogEntity egsLog = new EgsLogEntity();
            egsLog.OwnerId = ownerId;
            egsLog.Mac = egslog.Mac;
            egsLog.Result = logArr[1];
            egsLog.CreateTime = logArr[2];
            egsLog.Operator = logArr[3];
            egsLog.CardNumber = logArr[4];
            egsLog.AccessType = logArr[5];

            if (egsLog.CardNumber != null && egsLog.CardNumber.Trim().Length > 0)
            {
                // A resolved card name replaces the Operator value taken from the line.
                string cardName = GetCardNameByNumber(egsLog.CardNumber, ownerId);
                if (cardName != null)
                    egsLog.Operator = cardName;
            }

            // Same lock as the flush in UpdateEgsLogs; entities are grouped by owner id so each
            // owner is written through its own proxy.
            lock (_egsLogDict)
            {
                if (_egsLogDict.Keys != null && _egsLogDict.Keys.Contains(ownerId))
                {
                    _egsLogDict[ownerId].Add(egsLog);
                }
                else
                {
                    _egsLogDict.Add(ownerId, new List<EgsLogEntity>() { egsLog });
                }
            }
        }

        /// <summary>
        /// 报告当前分机日志服务状态：启用和日志记录情况（分机和数量）
        /// </summary>
        /// <returns></returns>
        public ModuleStatus ReportStatus()
        {
            ModuleStatus moduleStatus = new ModuleStatus();
            // PendingSize is the EgsLogger queue length; entities waiting in _egsLogDict are not
            // counted.
            moduleStatus.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            moduleStatus.ModuleName = LangHelper.GetLangByKey(null, "HS_EGSLOG_SRV");   //EGS日志服务器
            moduleStatus.Enable = Running;
            moduleStatus.PendingSize = EgsLogger.CountPending();
            return moduleStatus;
        }

        public bool InRunning()
        {
            return Running;
        }

        /// <summary>
        /// Returns Running after Start, so false means the start failed.
        /// </summary>
        public bool ForceStart()
        {
            Start();
            return Running;
        }

        public bool ForceStop()
        {
            Stop();
            return !Running;
        }
    }
}
