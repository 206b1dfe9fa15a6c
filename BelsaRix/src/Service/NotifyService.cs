/*
 * Singleton that keeps an in-memory cache of the currently valid notifications. A timer refreshes
 * the cache from NotifyProxy once a minute, but only after ForceStart has started it. On each
 * tick, Normal-level notifications that are new since the previous tick are mailed, and earlier
 * mail failures are retried. Then the cache is replaced with the fresh list. Request threads read
 * the cache through GetValidNotifys, filtered by audience, and can drop entries with
 * UnbindNotifys. The running flag that ForceStart and ForceStop switch is what the StatusMonitor
 * methods report.
 */
using System.Collections.Generic;
using System.Linq;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Mail;
using BelsaRix.Utils;
using MiraLin.Entity.Account;
using MiraLin.Entity.Notification;
using System.Reflection;
using System.Timers;
using System;

namespace BelsaRix.Service
{
    /// <summary>
    /// 消息提示后台服务类
    /// </summary>
    public class NotifyService : StatusMonitor
    {
        /// <summary>
        /// Timer period in milliseconds: 60000 ms is one minute.
        /// </summary>
        private const int INTERVAL = 60000;

        #region 外部组件

        private NotifyProxy _notifyProxy = null;

        /// <summary>
        /// Holds the list from the last tick. It is shared between the timer thread and request
        /// threads, so every change to it is made under a lock on the list itself.
        /// </summary>
        private List<NotifyEntity> _notifyList = null;

        /// <summary>
        /// Notifications whose mail failed. Each one is retried on every tick while the proxy still
        /// returns it, and is removed once a send succeeds.
        /// </summary>
        private List<NotifyEntity> _resendNotifyList = null;

        private Timer _notifyTimer = null;

        /// <summary>
        /// 标记线程的运行状态
        /// </summary>
        private volatile bool _isRuning = false;

        #endregion

        #region 构造方法

        /// <summary>
        /// 私有构造方法
        /// </summary>
        private NotifyService()
        {
            _notifyProxy = new NotifyProxy();
            _notifyList = new List<NotifyEntity>();
            _resendNotifyList = new List<NotifyEntity>();

            //定时器
            _notifyTimer = new Timer();
            _notifyTimer.Interval = INTERVAL;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so HdlValidNotifys runs
            // at the same time as requests that read the cache.
            _notifyTimer.Elapsed += HdlValidNotifys;

            // Disposing the timer clears the running flag, so status reports show the service as
            // stopped.
            _notifyTimer.Disposed += (object sender, EventArgs e) =>
            {
                _isRuning = false;
            };
        }


        /// <summary>
        /// 获取实例
        /// </summary>
        /// <returns></returns>
        public static NotifyService GetInstance()
        {
            // Instance returns null until this method has been called once.
            if (_notifyService == null) _notifyService = new NotifyService();

            return _notifyService;
        }

        #endregion

        #region 实例与属性

        private static NotifyService _notifyService = null;

        /// <summary>
        /// 获取其单实例
        /// </summary>
        /// <returns></returns>
        public static NotifyService Instance { get { return _notifyService; } }

        #endregion

        #region 消息查询操作

        /// <summary>
        /// 查询未过期且未自主解除的消息
        /// </summary>
        /// <param name="start">从第几条查询，暂时不支持分页</param>
        /// <param name="userId">接收者Id</param>
        /// <returns>消息列表</returns>
        public List<NotifyEntity> GetValidNotifys(int start, string userId)
        {
            // An empty cache returns null, not an empty list, so callers must check for null.
            if (_notifyList == null || _notifyList.Count == 0) return null;

            // The matches are collected into a separate list, so the sorting and paging after the
            // lock work only on that copy.
            List<NotifyEntity> validNotifys = new List<NotifyEntity>();

            lock (_notifyList)
            {
                foreach (NotifyEntity notify in _notifyList)
                {
                    //设置状态
                    notify.SetState(TimeUtil.CurrentTime);
                    if (notify.State != NotifyState.Valid) continue;

                    //判断是否发送对象
                    if (IsAudienceOfNotify(notify, userId))
                        validNotifys.Add(notify);
                }
            }

            //根据创建时间排序
            validNotifys.Sort((NotifyEntity n1, NotifyEntity n2) => n2.CreateTime.CompareTo(n1.CreateTime));

            //简单分页，一次100个
            return validNotifys.Skip(start).Take(100).ToList();
        }

        /// <summary>
        /// 取消使用者和消息的关联
        /// @param: ids | 消息Id的字符串数组
        /// </summary>
        public void UnbindNotifys(string[] ids)
        {
            if (ids == null || ids.Length == 0) return;
            if (_notifyList == null || _notifyList.Count == 0) return;

            foreach (string id in ids)
            {
                lock (_notifyList)
                {
                    // SingleOrDefault throws if two cached entries share the same IdString;
                    // unknown ids are simply ignored.
                    NotifyEntity notify = _notifyList.SingleOrDefault((NotifyEntity n) => n.IdString == id);
                    if (notify != null)
                    {
                        // Only the in-memory cache is changed. The next tick replaces the whole
                        // list with whatever the proxy returns.
                        _notifyList.Remove(notify);
                    }
                }
            }
        }

        #endregion

        #region 内部方法

        /// <summary>
        /// 识别所有有效消息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void HdlValidNotifys(object sender, ElapsedEventArgs eventArgs)
        {
            if (_notifyList == null) _notifyList = new List<NotifyEntity>();

            // If the proxy returns null or an empty list, the old cache is kept unchanged; expired
            // entries are still filtered out on read by SetState.
            List<NotifyEntity> gettedList = _notifyProxy.GetValidNotifications(TimeUtil.CurrentTime);
            if (gettedList != null && gettedList.Count > 0)
            {
                MailSender sender2 = new MailSender();
                foreach (NotifyEntity notify in gettedList)
                {
                    //判断是否要发送邮件
                    if (_resendNotifyList.Contains(notify) || (notify.Level == NotifyLevel.Normal && !_notifyList.Contains(notify)))
                    {
                        bool result = sender2.SendNotifyMessage(notify);
                        if (_resendNotifyList.Contains(notify) && result) _resendNotifyList.Remove(notify);
                        else if (!_resendNotifyList.Contains(notify) && !result) _resendNotifyList.Add(notify);
                    }
                }

                //最后更新消息列表
                lock (_notifyList)
                {
                    // The list is refilled only after mailing, so the Contains checks above compare
                    // against the previous tick's list.
                    _notifyList.Clear();
                    _notifyList.AddRange(gettedList);
                }
            }
        }

        /// <summary>
        /// 是否是消息的发送人
        /// @param: notify | 消息实体
        /// @param: userId | 用户的Id
        /// @return: 是否
        /// </summary>
        private bool IsAudienceOfNotify(NotifyEntity notify, string userId)
        {
            // A missing notification or a blank user id never matches.
            if (notify == null || userId == null || userId.Trim().Length == 0) return false;

            string audienceStr = notify.Audience;
            //如果是所有人，则只能是父账号或超级管理员才能获得消息提示
            if (audienceStr == "All")
            {
                AccountProxy accountProxy = new AccountProxy();
                AccountEntity account = accountProxy.GetAccountById(userId);
                if (account != null)
                {
                    // For "All", the notification matches only when its owner id equals the
                    // looked-up account's ParentId. An unknown account falls through to false.
                    return notify.OwnerId == account.ParentId;
                }
            }
            else
            {
                // The audience is split on commas without trimming, so in "a, b" the second entry
                // is " b" and does not match user id "b".
                string[] audiences = audienceStr.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (audiences != null && audiences.Length > 0)
                {
                    return audiences.Contains(userId);
                }
            }
            return false;
        }
        #endregion

        #region 服务状态监控接口方法

        public ModuleStatus ReportStatus()
        {
            ModuleStatus status = new ModuleStatus();
            // The module is identified by this class's full name, taken through reflection.
            status.ClassName = MethodInfo.GetCurrentMethod().DeclaringType.FullName;
            status.ModuleName = LangHelper.GetLangByKey(null, "HS_NOTIFY_SRV", "");
            status.Enable = _isRuning;

            return status;
        }

        /// <summary>
        /// 监测线程是否在运行
        /// </summary>
        /// <returns></returns>
        public bool InRunning() { return _isRuning; }

        /// <summary>
        /// 强行开启线程
        /// </summary>
        /// <returns></returns>
        public bool ForceStart()
        {
            // Calling it again while running does nothing and returns true.
            if (_isRuning) return _isRuning;
            _isRuning = true;

            if (_notifyTimer != null) _notifyTimer.Start();

            return _isRuning;
        }

        /// <summary>
        /// 强行停止线程
        /// </summary>
        /// <returns></returns>
        public bool ForceStop()
        {
            // Always returns true. Stop only pauses the timer, so a later ForceStart can restart
            // the same instance.
            _isRuning = false;

            if (_notifyTimer != null) _notifyTimer.Stop();

            return !_isRuning;
        }

        #endregion
    }
}
