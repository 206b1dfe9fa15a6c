using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Config;
using BelsaRix.Ipc.Cmd;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Mail;
using BelsaRix.Modules.Statistics;
using BelsaRix.MountManagement.RenviraClient;
using BelsaRix.Utils;
using MiraLin.Entity.Account;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MiraLin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace BelsaRix.Core
{
    public class Manage : StatusMonitor
    {
        private Manage()
        {
            #region Init Variable

            // The proxies must exist before loading. LoadDevices must run before LoadCpes, because
            // LoadCpes looks up devices in the device pool to fill in missing CPE owners.
            _deviceProxy = new DeviceProxy();
            _cpeProxy = new CpeProxy();
            _accountProxy = new AccountProxy();

            LoadDevices();
            LoadCpes();

            _updateDevicePool = new List<DeviceEntity>();
            _updateCpePool = new List<CpeEntity>();
            _receiveUdpPacketPool = new Queue<UdpPacket>();

            ConflictCollection = new ReflectConflictCollection();
            DeviceCategory = new Category();

            _connectDict = new Dictionary<string, IPEndPoint>();

            _udpHandleThread = new Thread(HandleReceivedUdp);

            #endregion Init Variable

            // Owner changes raised through DeviceUtils are mirrored into the in-memory pools and
            // queued for saving.
            DeviceUtils.TransferEvent += DeviceOwnerChange;
            // So are the moves a RENVIRA client reports over the RENVIRA_SERVER pipe.
            Ipc.Cmd.CmdController.DeviceOwnerChangeEvent += (newOwnerId, macs) => DeviceOwnerChange(null, newOwnerId, macs);
        }

        /// <summary>
        /// 获取单例实例
        /// </summary>
        public static Manage GetInstance()
        {
            // Creates the pool on first call. Instance stays null until this has run once.
            if (_manage == null)
                _manage = new Manage();
            return _manage;
        }

        /// <summary>
        /// 获取单例实例 属性
        /// </summary>
        public static Manage Instance => _manage;
        public ReflectConflictCollection ConflictCollection { get; private set; }
        public Category DeviceCategory { get; private set; }

        #region Proxy Attribute

        private DeviceProxy _deviceProxy = null;
        private CpeProxy _cpeProxy = null;
        private AccountProxy _accountProxy = null;

        #endregion Proxy Attribute

        #region Device Pool Attribute

        private List<DeviceEntity> _virDevicePool = null;
        private List<DeviceEntity> _updateDevicePool = null;

        #endregion Device Pool Attribute

        #region Cpe Pool Attribute

        private List<CpeEntity> _virCpePool = null;
        private List<CpeEntity> _updateCpePool = null;

        #endregion Cpe Pool Attribute

        #region Udp Pool Attribute

        /// <summary>
        /// mac = ip
        /// Device manage 端的 mac - ip 对应池
        /// </summary>
        private Dictionary<string, IPEndPoint> _connectDict = null;

        private Queue<UdpPacket> _receiveUdpPacketPool = null;

        private Thread _udpHandleThread = null;
        private bool _isUdpHandleThreadRunning = false;
        private int _gCount = 0;
        private int _gWaitCount = 0;

        #endregion Udp Pool

        #region Device

        /// <summary>
        /// 获取虚拟设备池 COPY 记录
        /// </summary>
        public List<DeviceEntity> CopyVirDevicePool()
        {
            // Returns null rather than an empty list when the pool is empty. Callers get a
            // snapshot, so later pool changes do not affect it.
            if (_virDevicePool.Count == 0)
                return null;
            lock (_virDevicePool)
            {
                return _virDevicePool.ToList();
            }
        }

        #endregion

        #region Cpe

        /// <summary>
        /// 获取虚拟 Cpe 池,COPY 记录
        /// </summary>
        public List<CpeEntity> CopyVirCpePool()
        {
            // Returns null when empty, otherwise a snapshot copy of the CPE pool.
            if (_virCpePool.Count == 0)
                return null;
            lock (_virCpePool)
            {
                return _virCpePool.ToList();
            }
        }

        /// <summary>
        /// [TR069] 新 Cpe
        /// </summary>
        public void NewCpe(CpeEntity cpe)
        {
            if (cpe == null)
                return;
            // A CPE whose mac is already pooled is ignored.
            var temp = GetCpeByMac(cpe.Mac);
            if (temp == null)
            {
                lock (_virCpePool)
                {
                    _virCpePool.Add(cpe);
                }
            }
        }

        /// <summary>
        /// [TR069] CPE 修改信息
        /// </summary>
        public void UpdateCpe(CpeEntity cpe)
        {
            if (cpe == null)
                return;
            var temp = GetCpeByMac(cpe.Mac);
            if (temp == null)
            {
                lock (_virCpePool)
                {
                    _virCpePool.Add(cpe);
                }
            }
            else
            {
                lock (_virCpePool)
                {
                    var index = _virCpePool.IndexOf(temp);
                    if (index >= 0)
                        _virCpePool[index] = cpe;
                }
            }
        }

        #endregion Cpe

        #region Device

        /// <summary>
        /// [SIP]新设备
        /// </summary>
        public void NewDevice(DeviceEntity device)
        {
            if (device == null)
                return;
            // A device whose mac is already pooled is ignored, so the pool holds one entry per
            // mac.
            var temp = GetDeviceByMac(device.Mac);
            if (temp == null)
            {
                lock (_virDevicePool)
                {
                    _virDevicePool.Add(device);
                }
            }
        }

        /// <summary>
        /// 添加多个设备
        /// </summary>
        public void NewDevices(List<DeviceEntity> deviceList)
        {
            if (deviceList == null || deviceList.Count == 0)
                return;
            foreach (var item in deviceList)
            {
                NewDevice(item);
            }
        }

        /// <summary>
        /// 添加多个设备
        /// </summary>
        public void NewDevices(List<string> macs)
        {
            if (macs == null || macs.Count == 0)
                return;
            // Unknown macs are just absent from the database result, so only found devices are
            // added.
            var data = _deviceProxy.GetDevicesInMacs(macs);
            if (data != null)
            {
                NewDevices(data);
            }
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        /// <param name="mac"></param>
        public void DeleteDevice(string mac)
        {
            var temp = GetDeviceByMac(mac);
            if (temp != null)
            {
                lock (_virDevicePool)
                {
                    _virDevicePool.Remove(temp);
                }
            }
        }

        /// <summary>
        /// 删除设备
        /// </summary>
        public void DeleteDevices(List<string> macs)
        {
            if (macs == null || macs.Count == 0)
                return;

            // remove sip 表里的记录
            DeleteSipDevices(macs);

            lock (_virDevicePool)
            {
                _virDevicePool.RemoveAll(x => macs.Contains(x.Mac));
            }
        }

        public void DeleteSipDevices(List<string> macs)
        {
            if (macs == null || macs.Count == 0)
                return;

            // The owner of the first mac is used for every mac in the list. If that device is not
            // pooled, the account lookup gets a null id.
            var device = GetDeviceByMac(macs[0]);
            var account = _accountProxy.GetAccountById(device?.OwnerId);
            // A non-blank username is required because the pipe name is derived from it. Otherwise
            // no client is told.
            if (!(account != null && account.Username != null) || account.Username.Trim() == string.Empty)
                return;

            var param = new List<object>();

            foreach (var item in macs)
            {
                param.Add(item);
            }

            var cmd = new Cmd
            {
                ClassName = "RequestHandler",
                MethodName = "RemoveDevices",
                Params = param
            };

            var cmdController = new CmdController();
            // Sends a single RemoveDevices command carrying all macs to that user's client pipe.
            cmdController.CmdSend(RenviraClientUtil.GetPipeName(account.Username), new List<Cmd>() { cmd });
        }

        public CpeEntity GetCpeByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            if (_virCpePool != null)
            {
                lock (_virCpePool)
                {
                    // Returns the first match. A null or blank mac returns null without touching
                    // the pool.
                    var result = _virCpePool.Where(item => item.Mac == mac)?.ToList();
                    if (result != null && result.Count > 0)
                        return result[0];
                }
            }
            return null;
        }

        public List<CpeEntity> GetCpesByMacs(List<string> macs)
        {
            if (macs == null || macs.Count == 0)
                return null;
            if (_virCpePool != null)
            {
                lock (_virCpePool)
                {
                    // Returns null, not an empty list, when nothing matches.
                    var result = _virCpePool.Where(item => macs.Contains(item.Mac))?.ToList();
                    if (result != null && result.Count > 0)
                        return result;
                }
            }
            return null;
        }

        public DeviceEntity GetDeviceByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            if (_virDevicePool != null)
            {
                lock (_virDevicePool)
                {
                    var result = _virDevicePool.Where(item => item.Mac == mac)?.ToList();
                    if (result != null && result.Count > 0)
                        return result[0];
                }
            }
            return null;
        }

        public List<DeviceEntity> GetDevicesByMacs(List<string> macs)
        {
            if (macs == null || macs.Count == 0)
                return null;
            if (_virDevicePool != null)
            {
                lock (_virDevicePool)
                {
                    // Returns null, not an empty list, when no mac matches.
                    var result = _virDevicePool.Where(item => macs.Contains(item.Mac))?.ToList();
                    if (result != null && result.Count > 0)
                        return result;
                }
            }
            return null;
        }

        public IPEndPoint GetConnectEndPoint(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            if (_connectDict != null && _connectDict.Keys != null && _connectDict.Keys.Contains(mac))
                return _connectDict[mac];
            return null;
        }

        /// <summary>
        /// ACS 返回设备离线时调用
        /// </summary>
        public void DeviceOff(string mac)
        {
            if (mac == null)
                return;
            // Runs first, while the device is still pooled, so its owner can be resolved. After
            // that, pending updates and pool entries for the mac are dropped.
            DeleteSipDevices(new List<string> { mac });
            lock (_updateDevicePool)
            {
                _updateDevicePool.RemoveAll(x => x.Mac == mac);
            }
            lock (_virDevicePool)
            {
                _virDevicePool.RemoveAll(x => x.Mac == mac);
            }

            lock (_virCpePool)
            {
                _virCpePool.RemoveAll(x => x.Mac == mac);
            }
        }

        public void ChangeDeviceByTr069(string mac, AbstractMethod method)
        {
            bool isNeedUpdate = false;
            var device = GetDeviceByMac(mac);
            if (device == null)
                return;
            // Only SetParameterValuesResponse changes anything. Every other method leaves the
            // device untouched.
            switch (method.MethodName)
            {
                case "SetParameterValuesResponse":
                    {
                        // Reads the values last set for this CPE. The SIP directory number maps to
                        // Sip, and the auth user name maps to DisplayName.
                        var cpeFileModel = new FileModel(null, "CpeParamValues");
                        var cpeDatas = cpeFileModel.GetParamValuesByMac(mac);
                        if (cpeDatas == null)
                        {
                            break;
                        }
                        foreach (var item in cpeDatas)
                        {
                            switch (item.Name)
                            {
                                case "InternetGatewayDevice.Services.VoiceService.1.VoiceProfile.1.Line.1.DirectoryNumber":
                                    isNeedUpdate = true;
                                    device.Sip = Convert.ToString(item.Value);
                                    break;
                                case "InternetGatewayDevice.Services.VoiceService.1.VoiceProfile.1.Line.1.SIP.AuthUserName":
                                    isNeedUpdate = true;
                                    device.DisplayName = Convert.ToString(item.Value);
                                    break;
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
            if (isNeedUpdate)
            {
                lock (_updateDevicePool)
                {
                    _updateDevicePool.Add(device);
                }
            }
        }

        /// <summary>
        /// [HTTP] 设备攻击
        /// </summary>
        public void DeviceAttackByHttp(string mac, string model, string connReqUrl, string udpConnReqAddr)
        {
            // Both the mac and the connection request URL must be non-blank. The UDP address is
            // optional.
            if (mac == null || mac.Trim().Length == 0 || connReqUrl == null || connReqUrl.Trim().Length == 0)
                return;

            var cpe = GetCpeByMac(mac);
            if (cpe != null)
            {
                if (udpConnReqAddr != null && udpConnReqAddr.Trim().Length > 0)
                {
                    if (cpe.UdpConnReqAddress != udpConnReqAddr)
                        cpe.UdpConnReqAddress = udpConnReqAddr;
                }
            }

            var device = GetDeviceByMac(mac);
            if (device != null)
            {
                device.Model = model;
                device.LastTiem = TimeUtil.CurrentTimeStamp;
                Uri.TryCreate(connReqUrl, UriKind.RelativeOrAbsolute, out Uri uri);
                if (uri != null && uri.Host != "0.0.0.0" && device.Ip != uri.Host)
                {
                    device.Ip = uri.Host;
                    lock (_updateDevicePool)
                    {
                        _updateDevicePool.Add(device);
                    }
                }
            }
        }

        #endregion Device

        #region UdpPacket

        public void NewPacket(UdpPacket packet)
        {
            lock (_receiveUdpPacketPool)
            {
                _receiveUdpPacketPool.Enqueue(packet);
            }
            if (_isUdpHandleThreadRunning)
            {
                // Watchdog. If _gCount has not moved after a 1 ms sleep on more than 10
                // consecutive calls while the handler thread is no longer alive, the handler
                // loop is treated as stalled and is restarted below. Any movement, or a live
                // thread busy with a batch, resets the miss count.
                int count = _gCount;
                Thread.Sleep(1);
                if (count != _gCount)
                {
                    _gWaitCount = 0;
                    return;
                }
                if (_udpHandleThread != null && _udpHandleThread.IsAlive)
                {
                    _gWaitCount = 0;
                    return;
                }
                _gWaitCount++;
                // More than 10 misses means roughly 10 ms without loop progress.
                if (_gWaitCount > 10) //   check gCount in 10 ms
                {
                    _isUdpHandleThreadRunning = false;
                    _gWaitCount = 0;
                }
                else return;
            }

            try
            {
                // Stop always runs first, so the old thread is discarded and a fresh one is
                // created.
                StopUdpHandleThread();
                StartUdpHandleThread();
            }
            catch (Exception ex)
            {
                // After a failed restart the flag stays false, so the next NewPacket call tries
                // again.
                _isUdpHandleThreadRunning = false;  // 线程异常则放弃线程,等待检查定时运行.
                Logger.Trace("Manage", "NewPacket Restart Thread, Error: " + ex.Message + Environment.NewLine +
                    "［InnerException］" + ex.InnerException + Environment.NewLine +
                    "［Source］" + ex.Source + Environment.NewLine +
                    "［TargetSite］" + ex.TargetSite + Environment.NewLine +
                    "［StackTrace］" + ex.StackTrace, LogType.DEBUG);
            }
        }

        #endregion

        /// <summary>
        /// 给设备改变 OwnerId 的事件发生时触发(链接操作)
        /// </summary>
        private void DeviceOwnerChange(string oldOwnerId, string newOwnerId, List<string> deviceMacList)
        {
            var devices = new List<DeviceEntity>();
            var cpes = new List<CpeEntity>();
            // A mac may match a device, a CPE, both or neither. Only matches get the new owner and
            // are queued.
            foreach (var item in deviceMacList)
            {
                var device = GetDeviceByMac(item);
                if (device != null)
                {
                    device.OwnerId = newOwnerId;
                    devices.Add(device);
                }
                var cpe = GetCpeByMac(item);
                if (cpe != null)
                {
                    cpe.OwnerId = newOwnerId;
                    cpes.Add(cpe);
                }
            }
            if (devices.Count > 0)
            {
                lock (_updateDevicePool)
                {
                    _updateDevicePool.AddRange(devices);
                }
            }
            if (cpes.Count > 0)
            {
                lock (_updateCpePool)
                {
                    _updateCpePool.AddRange(cpes);
                }
            }
        }

        #region Load data

        private void LoadCpes()
        {
            _virCpePool = _cpeProxy.GetCpes(null);
            if (_virCpePool == null)
                _virCpePool = new List<CpeEntity>();
            else
            {
                var deleteList = new List<string>();

                // The loop iterates over a copy because items are removed from the pool inside it.
                foreach (var item in _virCpePool.ToList())
                {
                    // A CPE without an owner inherits its device's owner. If there is none, it is
                    // dropped from the pool and deleted from the database.
                    if (item.OwnerId == null || item.OwnerId.Trim().Length == 0)
                    {
                        var device = GetDeviceByMac(item.Mac);
                        if (device != null && device.OwnerId != null && device.OwnerId.Trim().Length > 0)
                            item.OwnerId = device.OwnerId;
                        else
                        {
                            deleteList.Add(item.Id.ToString());
                            _virCpePool.Remove(item);
                        }
                    }
                }

                if (deleteList.Count > 0)
                    _cpeProxy.DeleteCpes(deleteList);
            }
        }

        private void LoadDevices()
        {
            _virDevicePool = _deviceProxy.GetDevices(null);
            if (_virDevicePool == null)
                _virDevicePool = new List<DeviceEntity>();
        }

        #endregion Load data

        /// <summary>
        /// 设备的设备管理
        /// </summary>
        private void HandleReceivedUdp()
        {
            // At most this many packets are taken per pass. Smaller backlogs wait until the idle
            // counter reaches forceSpanTime. Each idle pass sleeps about 1 ms, so 40 queued
            // packets are handled after roughly 3000 passes (about 3 s), while 100 or more are
            // handled at once.
            var splitCount = 100;  // 单次处理 UDP 你数量,这里防止线程时间过长
            int forceSpanTime = 3000; // 3000ms = 3 second
            int nowTime = 0;
            while (_isUdpHandleThreadRunning)
            {
                // Heartbeat read by NewPacket. It wraps from 10001 back to 1, so it only needs to
                // differ between two reads, never to grow.
                _gCount++;
                if (_gCount > 10000)
                    _gCount = 1;
                if (_receiveUdpPacketPool.Count == 0 || (_receiveUdpPacketPool.Count < splitCount && nowTime < forceSpanTime))
                {
                    // The idle counter only advances while something is pending, so an empty queue
                    // never triggers a forced flush.
                    if (_receiveUdpPacketPool.Count > 0) nowTime++;
                    Thread.Sleep(1);
                    continue;
                }
                else
                {
                    nowTime = 0;
                }
                var packets = new List<UdpPacket>();
                lock (_receiveUdpPacketPool)
                {
                    // Dequeues until the queue is empty or splitCount packets are taken, whichever
                    // comes first.
                    for (int i = 0; _receiveUdpPacketPool.Count > 0; i++)
                    {
                        packets.Add(_receiveUdpPacketPool.Dequeue());
                        if (i + 1 >= splitCount)
                        {
                            break;
                        }
                    }
                }
                if (packets.Count > 0)
                {
                    // A new handler is created per batch, so its change lists hold only this
                    // batch's results.
                    var handler = new UdpHandler(this);

                    handler.Handle(packets);

                    if (handler.ChangedDeviceList != null && handler.ChangedDeviceList.Count > 0)
                    {
                        lock (_updateDevicePool)
                        {
                            _updateDevicePool.AddRange(handler.ChangedDeviceList);
                            // The flush also writes entries other code queued into
                            // _updateDevicePool, not only this batch's changes. The pool is
                            // cleared inside the same lock, so nothing added meanwhile is lost.
                            _deviceProxy.UpdateDevices(_updateDevicePool.ToList());   //设备要求及时更新
                            _updateDevicePool.Clear();
                        }
                    }

                    if (handler.ChangedCpeList != null && handler.ChangedCpeList.Count > 0)
                    {
                        lock (_updateCpePool)
                        {
                            _updateCpePool.AddRange(handler.ChangedCpeList);
                            _cpeProxy.UpdateCpes(_updateCpePool.ToList());
                            _updateCpePool.Clear();
                        }
                    }

                    if (handler.NewAlertDict != null && handler.NewAlertDict.Count > 0)
                    {
                        foreach (var item in handler.NewAlertDict)
                        {
                            // Alerts are stored per dictionary key and also handed to the mail
                            // service.
                            var proxy = new AlertProxy(item.Key);
                            proxy.AddAlerts(item.Value.ToList());
                            MailService.Instance.AddAlerts(item.Value);
                        }
                    }

                    if (handler.DeviceEndPointDict != null && handler.DeviceEndPointDict.Count > 0)
                    {
                        // Cleared so the list holds only devices whose tribe changed in this
                        // batch.
                        DeviceCategory.ChangedDeviceList.Clear();
                        foreach (var item in handler.DeviceEndPointDict)
                        {
                            lock (_connectDict)
                            {
                                if (_connectDict.ContainsKey(item.Key))
                                {
                                    // Overwrites the endpoint for a mac already seen, so the
                                    // dictionary keeps only the latest address per mac.
                                    _connectDict[item.Key] = null;
                                    _connectDict[item.Key] = item.Value;
                                }
                                else
                                    _connectDict.Add(item.Key, item.Value);
                            }

                            var device = GetDeviceByMac(item.Key);
                            if (device != null)
                                DeviceCategory.UpdateDeviceTribe(device, item.Value);
                        }

                        if (DeviceCategory.ChangedDeviceList.Count > 0)
                        {
                            lock (_updateDevicePool)
                            {
                                // These are only queued here. They are written on the next pass
                                // that flushes the device pool.
                                _updateDevicePool.AddRange(DeviceCategory.ChangedDeviceList);
                            }
                        }
                    }
                }
            }
        }

        public ModuleStatus ReportStatus()
        {
            var statistics = new AlertStatistics();
            var list = statistics.GetAllAlertByType(WarnType.HOST_SCAN);
            List<Object> alerts = null;
            if (list != null && list.Count > 0)
            {
                alerts = new List<Object>();
                for (int i = 0; i < list.Count; i++)
                {
                    // Status details are capped at the first 1000 host-scan alerts.
                    if (i >= 1000)
                    {
                        break;
                    }
                    alerts.Add(list[i]);
                }
            }
            return new ModuleStatus
            {
                ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName,
                ModuleName = LangHelper.GetLangByKey(null, "HS_ATTACK", ""),
                Enable = this._isUdpHandleThreadRunning,
                PendingSize = this._receiveUdpPacketPool == null ? 0 : this._receiveUdpPacketPool.Count,
                Details = alerts
            };
        }

        public bool InRunning()
        {
            return _isUdpHandleThreadRunning;
        }

        public bool ForceStart()
        {
            StartUdpHandleThread();
            return _isUdpHandleThreadRunning;
        }

        private void StartUdpHandleThread()
        {
            // The flag is set before Start because HandleReceivedUdp exits as soon as it reads
            // false.
            _isUdpHandleThreadRunning = true;
            if (_udpHandleThread == null)
                _udpHandleThread = new Thread(HandleReceivedUdp);
            // A Thread object cannot be started twice, so Start is only called from the Unstarted
            // or Stopped state.
            if (_udpHandleThread.ThreadState == ThreadState.Unstarted || _udpHandleThread.ThreadState == ThreadState.Stopped)
                _udpHandleThread.Start();
        }

        private void StopUdpHandleThread()
        {
            // Clearing the flag first lets the loop exit on its own before Abort runs. Nulling the
            // field makes the next start build a new Thread.
            _isUdpHandleThreadRunning = false;

            if (_udpHandleThread != null)
            {
                _udpHandleThread.Abort();
                _udpHandleThread = null;
            }
        }

        public bool ForceStop()
        {
            StopUdpHandleThread();
            return !_isUdpHandleThreadRunning;
        }

        private static Manage _manage = null;
    }

    public class UdpConnection
    {
        public UdpConnection(string mac, string udpConnReqAddr)
        {
            Mac = mac;
            UdpConnReqAddr = udpConnReqAddr;
        }

        public string Mac { get; set; }
        public string UdpConnReqAddr { get; set; }
        public int SendedCount { get; set; }
    }
}
