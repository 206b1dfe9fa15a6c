/*
 * Checks the device pool on a timer for devices that have gone silent and turns each change into
 * alert activity. Each tick, OnlineChk compares the devices now past the time limit with the
 * offline list kept from the previous tick. Newly offline devices get critical CONNECTION_LOST
 * alerts, which are mailed one by one and stored per owner. Devices that have left the offline
 * list have those alerts cleared through UnbindAlert. The timer is created stopped and runs only
 * after ForceStart, or after UnbindAlert is called while stopped. ReportStatus exposes the running
 * flag and up to 1000 current CONNECTION_LOST alerts.
 */
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using BelsaRix.Config;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Mail;
using BelsaRix.Modules.Statistics;
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;

namespace BelsaRix.Core
{
    /// <summary>
    /// 设备在线检测，离线设备将产生离线告警(离线告警与设备的sip注册失败异常、
    /// nat穿透异常一级。在解绑(离线告警只会被在线检测解除，其他解绑由其他
    /// 逻辑处理))
    /// </summary>
    public class OnlineChecker:StatusMonitor{
        /// <summary>
        /// Timer interval in milliseconds, so one check per minute.
        /// </summary>
        private const int INTERVAL = 60000;
        private static OnlineChecker _checker = null;
        /// <summary>
        /// Creates the instance lazily. Instance below returns null until this has been called, so
        /// callers using Instance?. do nothing before then.
        /// </summary>
        public static OnlineChecker GetInstance() {
            if(_checker == null) _checker = new OnlineChecker();
            return _checker;
        }
        public static OnlineChecker Instance{
            get{
                return _checker;
            }
        }
        /// <summary>
        /// 是否正在执行中。
        /// </summary>
        private bool _isRunning = false;
        //离线定时检查器。
        private Timer _chkTimer = null;
        private List<DeviceEntity> _offlineDeviceList = null;


        /// <summary>
        /// 设备在线监测.
        /// </summary>
        private OnlineChecker(){
            _offlineDeviceList = new List<DeviceEntity>();
            _chkTimer = new Timer();
            _chkTimer.Interval = INTERVAL;
            _chkTimer.Elapsed += OnlineChk;
            // Disposing the timer marks the checker as stopped, so InRunning and ReportStatus
            // reflect it.
            _chkTimer.Disposed += (sender,e)=>{
                _isRunning = false;
                Logger.Trace("SystemMonitor","OnlineChecker, Error: " + e.ToString(),true,LogType.WARN);
            };
        }
        /// <summary>
        /// 报告模块的基本状态。
        /// </summary>
        /// <returns>模块状态声明.</returns>
        public ModuleStatus ReportStatus(){
            //当前在线告警
            AlertStatistics statics = new AlertStatistics();
            var alertList = statics.GetAllAlertByType(WarnType.CONNECTION_LOST);
            List<Object> statusObjList = null;
            if(alertList != null && alertList.Count > 0){
                statusObjList = new List<object>();
                for (int i = 0; i < alertList.Count; i++) {
                    // Details holds at most the first 1000 alerts (indices 0 to 999) and stays
                    // null when there are none.
                    if(i >= 1000) break;
                    statusObjList.Add(alertList[i]);
                }
            }
            ModuleStatus status = new ModuleStatus();
            status.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            status.ModuleName = LangHelper.GetLangByKey(null,"HS_ONLINE_CHK","");
            status.Enable = _isRunning;
            status.PendingSize = 0;
            status.Details = statusObjList;
            return status;
        }
        /// <summary>
        /// 是否正在运行。
        /// </summary>
        /// <returns><c>true</c>, if running was ined, <c>false</c> otherwise.</returns>
        public bool InRunning(){
            return _isRunning;
        }
        /// <summary>
        /// 强制开启离线监测。
        /// </summary>
        /// <returns>开启结果。</returns>
        public bool ForceStart(){
            // The _isRunning guard prevents a second Start; the return value is true when the
            // timer is running after the call.
            if(_chkTimer != null && !_isRunning){
                _chkTimer.Start();
                _isRunning = true;
            }
            return _isRunning;
        }
        /// <summary>
        /// 强制关闭离线监测。
        /// </summary>
        /// <returns>关闭结果。</returns>
        public bool ForceStop(){
            if(_chkTimer != null){
                _chkTimer.Stop();
                _isRunning = false;
            }
            // Returns true once stopped; with no timer it just reports the current flag.
            return !_isRunning;
        }
        /// <summary>
        /// 解绑对应的Alert。
        /// </summary>
        /// <param name="mac">要解绑的设备mac号.</param>
        public void UnbindAlert(string mac,WarnType type){
            // Clearing an alert also restarts the check timer if it was stopped.
            if(!_isRunning) ForceStart();
            AlertProxy proxy = new AlertProxy(DeviceUtil.GetOwnerIdByMac(mac));
            //清除对应的在线告警通知
            var alerts = proxy.GetRingingAlert(mac,type);
            // Every ringing alert of the given type for the MAC is marked cleared with a
            // local-time unbind stamp and saved in one UpdateAlerts call. When none are found,
            // nothing is written.
            if(alerts != null && alerts.Count > 0){
                foreach (var item in alerts) {
                    item.IsClear = true;
                    item.UnbindTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); 
                }
                proxy.UpdateAlerts(alerts);
            }
        }
        /// <summary>
        /// Handle the 在线检查定时器触发时间。
        /// </summary>
        /// <param name="sender">Parameter Sender.</param>
        /// <param name="e">Event for the elapsed.</param>
        private void OnlineChk(object sender,ElapsedEventArgs e){
            // Works on a copy of the pool; with no Manage instance or an empty pool the tick does
            // nothing.
            var deviceList = Manage.Instance?.CopyVirDevicePool();
            if(deviceList == null || deviceList.Count == 0) return;
            //判定给予的时间范围
            long currentTime = TimeUtil.CurrentTimeStamp;
            //离线检测非因为最后接收时间判定离线均判定为离线
            var offlineDeviceList = deviceList.Where(item => currentTime > (item.LastTiem + 100))?.ToList<DeviceEntity>();
            // A device counts as offline when the current timestamp is more than 100 units past
            // its LastTiem.
            if(offlineDeviceList == null) return;
            //过滤出新离线设备 & 新在线设备
            List<DeviceEntity> newOfflineList = offlineDeviceList;
            List<DeviceEntity> newOnlineList = null;
            if(_offlineDeviceList != null && _offlineDeviceList.Count > 0){
                // Set differences by MAC. For example, previous {A,B} and now {B,C} give
                // newOffline {C} and newOnline {A}; B stays listed and gets no second alert.
                newOfflineList = offlineDeviceList.Where(x => _offlineDeviceList.FindIndex(z => z.Mac == x.Mac) < 0).ToList();
                newOnlineList = _offlineDeviceList.Where(x => offlineDeviceList.FindIndex(z => z.Mac == x.Mac) < 0).ToList();
            }
            //处理新离线设备
            if(newOfflineList != null && newOfflineList.Count > 0){
                lock (_offlineDeviceList){
                    // Recording them here stops the next tick from raising the same alerts again.
                    _offlineDeviceList.AddRange(newOfflineList);
                }
                //生成设备离线的告警信息
                Dictionary<string,List<AlertEntity>> newAlertDict = new Dictionary<string, List<AlertEntity>>();
                // Alerts are grouped by owner so that each owner's store gets a single AddAlerts
                // call.
                foreach (var device in newOfflineList) {
                    AlertEntity alert = new AlertEntity();
                    alert.Mac = device.Mac;
                    alert.OwnerId = device.OwnerId;
                    alert.Type = WarnType.CONNECTION_LOST;
                    alert.Level = AlertLevel.CRITICAL;
                    if(newAlertDict.Keys == null || !newAlertDict.Keys.Contains(device.OwnerId))
                        newAlertDict.Add(device.OwnerId,new List<AlertEntity>(){ alert });
                    else
                        newAlertDict[device.OwnerId].Add(alert);
                    //离线设备告警邮件通知
                    MailService.Instance.AddAlert(alert);
                    Logger.Trace("NewAlertBorn","OnlineChk mac=" + device.Mac, LogType.DEBUG);
                }
                //保存设备离线的告警信息
                if(newAlertDict.Count > 0){
                    foreach (var item in newAlertDict) {
                        AlertProxy proxy = new AlertProxy(item.Key);
                        proxy.AddAlerts(item.Value);
                    }
                }
            }
            //处理新在线设备
            if(newOnlineList != null && newOnlineList.Count > 0){
                lock(_offlineDeviceList){
                    foreach (var device in newOnlineList) {
                        // Entries come from _offlineDeviceList itself, so Remove matches them by
                        // reference before their CONNECTION_LOST alerts are cleared.
                        _offlineDeviceList.Remove(device);
                        //解开对应的设备在线告警通知
                        UnbindAlert(device.Mac,WarnType.CONNECTION_LOST);
                    }
                }
            } 
        }
    }
}
