/*
 * Turns device announcements into device records for one user and keeps an in-memory view of them.
 * HdlReq parses a semicolon-separated request into a DeviceEntity, and SaveDev queues it in
 * newDevs when its MAC is not yet known. A one-second timer started by Setup flushes that queue to
 * the store through DeviceProxy, appends it to existDevs and announces the new MACs to
 * RENVIRA_SERVER. Devices are also grouped by route IP in _routeGrpDict, and group changes rewrite
 * RouteIp on the affected records. Ownership transfers raised by MiraLin's
 * DeviceUtils.TransferEvent are relayed as commands over named pipes until Dispose unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MiraLin.Entity.Account;
using MiraLin.Entity.Device;
using MiraLin.Utils;
using System.Timers;
using SolmeRo.CmdCenter;
using SolmeRo.Utils;

namespace SolmeRo.NORVEVO
{
    class RequestHandler : IDisposable
    {
        private const int INTERVAL = 1000;
        private const string PIPE_PREFIX = "RenviraClient_";
        System.Timers.Timer updateTimer = null;
        DeviceProxy _deviceProxy = null;

        /// <summary>
        /// newLock guards newDevs, while existDevs, updateDevs and _routeGrpDict are each locked on
        /// themselves.
        /// </summary>
        object newLock = null;
        object updateLock = null;

        /// <summary>
        /// existDevs starts as the user's stored devices, grows as the timer flushes newDevs and
        /// shrinks through RemoveDevices; updateDevs collects stored devices whose RouteIp was
        /// changed by regrouping.
        /// </summary>
        List<DeviceEntity> newDevs = null;
        List<DeviceEntity> existDevs = null;
        List<DeviceEntity> updateDevs = null;
        /// <summary>
        /// Maps each route IP to the MACs grouped under it; AddDevice2Group adds a MAC only when it
        /// is in no group and otherwise moves it.
        /// </summary>
        Dictionary<string, List<string>> _routeGrpDict = null;
        string _userId = null;
        bool _updateDbEnable = false;

        public RequestHandler(string userId, bool updateDbEnable)
        {
            _userId = userId;
            _updateDbEnable = updateDbEnable;
            _deviceProxy = new DeviceProxy();
            newLock = new object();
            updateLock = new object();
            newDevs = new List<DeviceEntity>();
            updateDevs = new List<DeviceEntity>();
            // A null result from the store is replaced by an empty list, so later locks and scans
            // always have an object to work on.
            existDevs = _deviceProxy.GetDevices(_userId) ?? new List<DeviceEntity>();
            _routeGrpDict = new Dictionary<string,List<string>>();
            updateTimer = new System.Timers.Timer();
            updateTimer.Interval = INTERVAL;
            updateTimer.Elapsed += new ElapsedEventHandler(UpdateDB);
            // Subscribes for ownership transfers. Dispose removes the handler with a new delegate,
            // which works because delegates built from the same instance method and target compare
            // equal.
            MiraLin.Utils.DeviceUtils.TransferEvent += new MiraLin.Utils.DeviceUtils.TransferEventHandler(DeviceOwnerChange);
        }

        /// <summary>
        /// Records a new route IP for a MAC. A device already in updateDevs is changed in place;
        /// otherwise every existDevs entry with that MAC (case-insensitive) gets the new RouteIp
        /// and is appended to updateDevs. A blank MAC or route IP does nothing.
        /// </summary>
        private void DeviceRouteIpChange(string mac, string newRouteIp)
        {
            if (mac != null && mac.Trim().Length > 0 && newRouteIp != null && newRouteIp.Trim().Length > 0)
            {
                DeviceEntity oldDevice = GetDeviceFromUpdateList(mac);
                lock (updateDevs)
                {
                    if (oldDevice == null && existDevs != null)
                    {
                        lock (existDevs)
                        {
                            for (int i = 0; i < existDevs.Count; i++)
                            {
                                if (existDevs[i].Mac.Equals(mac, StringComparison.OrdinalIgnoreCase))
                                {
                                    DeviceEntity dev = existDevs[i];
                                    dev.RouteIp = newRouteIp;
                                    updateDevs.Add(dev);
                                }
                            }
                        }
                    }
                    else
                    {
                        oldDevice.RouteIp = newRouteIp;
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive search of updateDevs; a null or empty list returns null without
        /// locking.
        /// </summary>
        private DeviceEntity GetDeviceFromUpdateList(string mac)
        {
            if (updateDevs == null || updateDevs.Count == 0)
            {
                return null;
            }
            else
            {
                lock (updateDevs)
                {
                    foreach (DeviceEntity item in updateDevs)
                    {
                        if (item.Mac.Equals(mac, StringComparison.OrdinalIgnoreCase))
                        {
                            return item;
                        }
                    }
                }
                return null;
            }
        }

        private void AddDevice2Group(string mac, string routeIp)
        {
            if (mac != null && mac.Trim().Length > 0 && routeIp != null && routeIp.Trim().Length > 0)
            {
                string curGrp = GetDeviceGroup(mac);
                bool isExisted = GroupExisted(routeIp);
                if (curGrp == null)
                {
                    lock (_routeGrpDict)
                    {
                        if (isExisted)
                        {
                            _routeGrpDict[routeIp].Add(mac);
                            DeviceRouteIpChange(mac, routeIp);
                        }
                        else
                        {
                            _routeGrpDict.Add(routeIp, new List<string>() { mac });
                            DeviceRouteIpChange(mac, routeIp);
                        }
                    }
                }
                else
                {
                    if (curGrp == routeIp) return;
                    lock (_routeGrpDict)
                    {
                        if (isExisted)
                        {
                            _routeGrpDict[curGrp].Remove(mac);
                            _routeGrpDict[routeIp].Add(mac);
                            DeviceRouteIpChange(mac, routeIp);
                        }
                        else
                        {
                            List<string> macs = _routeGrpDict[curGrp];
                            _routeGrpDict.Remove(curGrp);
                            _routeGrpDict.Add(routeIp, macs);
                            foreach (string m in macs)
                            {
                                DeviceRouteIpChange(m, routeIp);
                            }
                        }
                    }
                }
            }
        }

        private bool GroupExisted(string routeIp)
        {
            lock (_routeGrpDict)
            {
                if (_routeGrpDict == null || _routeGrpDict.Count == 0) return false;
                return _routeGrpDict.Keys.Contains(routeIp);
            }
        }

        /// <summary>
        /// Returns the first route IP whose list contains the MAC under exact comparison, or null
        /// for a blank MAC or an empty map.
        /// </summary>
        private string GetDeviceGroup(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
            {
                return null;
            }
            else
            {
                lock (_routeGrpDict)
                {
                    if (_routeGrpDict == null || _routeGrpDict.Count == 0) return null;
                    foreach (KeyValuePair<string, List<string>> item in _routeGrpDict)
                    {
                        if (item.Value.Contains(mac))
                        {
                            return item.Key;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Starts the flush timer; until this is called, devices collected by HdlReq stay in
        /// newDevs.
        /// </summary>
        public void Setup()
        {
            updateTimer.Start();
        }

        public void Teardown()
        {
            Dispose();
        }

        /// <summary>
        /// Each entry is cast to string, so a non-string entry throws InvalidCastException;
        /// matching devices are removed from existDevs by exact MAC comparison.
        /// </summary>
        public void RemoveDevices(List<object> macArr)
        {
            if (macArr == null || macArr.Count == 0) return;
            foreach (string mac in macArr)
            {
                lock (existDevs)
                {
                    existDevs.RemoveAll(d => d.Mac == mac);
                }
            }
        }

        /// <summary>
        /// Relays an ownership transfer as two commands. RemoveDevices with the MAC list goes to
        /// the old owner's pipe. Then DeviceOwnerChange, addressed through ClassName to the new
        /// owner id and sharing the same parameter list, goes to RENVIRA_SERVER. Both sends are
        /// skipped when the old owner id has no account.
        /// </summary>
        public void DeviceOwnerChange(string oldOwnerId, string newOwnerId, List<string> deviceMacList)
        {
            if (deviceMacList == null || deviceMacList.Count == 0) return;
            Cmd cmd = new Cmd();
            cmd.ClassName = "RequestHandler";//channel name
            cmd.MethodName = "RemoveDevices";
            cmd.Params = new List<object>();
            foreach (string m in deviceMacList)
            {
                cmd.Params.Add(m);
            }
            AccountProxy ap = new AccountProxy();
            AccountEntity oldOwner = ap.GetAccountById(oldOwnerId);
            if (oldOwner != null)
            {
                CmdRelayer r = new CmdRelayer();
                // Pipe name is the prefix plus username, e.g. user "alice" gives
                // "RenviraClient_alice".
                bool releaseDevResult = r.CmdSend(PIPE_PREFIX + oldOwner.Username, new List<Cmd>() { cmd });
                Cmd cmd2 = new Cmd();
                cmd2.ClassName = newOwnerId;
                cmd2.MethodName = "DeviceOwnerChange";
                cmd2.Params = cmd.Params;
                bool bindDevResult = r.CmdSend("RENVIRA_SERVER", new List<Cmd>() { cmd2 });
            }
        }

        /// <summary>
        /// Announces newly stored devices by sending their MACs as a NewDeviceList command on the
        /// Manage channel to RENVIRA_SERVER; a null or empty list sends nothing.
        /// </summary>
        public void NewDevicePipe(List<DeviceEntity> deviceList)
        {
            if (deviceList == null || deviceList.Count == 0) return;
            List<object> macArr = new List<object>();
            foreach (DeviceEntity device in deviceList)
            {
                macArr.Add(device.Mac);
            }
            Cmd cmd = new Cmd();
            cmd.ClassName = "Manage";//channel name
            cmd.MethodName = "NewDeviceList";
            cmd.Params = macArr;
            CmdRelayer r = new CmdRelayer();
            r.CmdSend("RENVIRA_SERVER", new List<Cmd>() { cmd });
        }

        /// <summary>
        /// Raised on a thread-pool thread each second. The count is read before newLock is taken,
        /// so a device queued just after the check waits for the next tick. Inside the lock the
        /// batch is stored, appended to existDevs and announced, and only then cleared, so the
        /// announcement still sees it.
        /// </summary>
        void UpdateDB(object sender, ElapsedEventArgs e)
        {
            if (newDevs.Count > 0)
            {
                lock (newLock)
                {
                    _deviceProxy.AddDevices(newDevs);
                    lock (existDevs)
                    {
                        existDevs.AddRange(newDevs);
                        NewDevicePipe(newDevs);
                    }
                    newDevs.Clear();
                }
            }
        }

        /// <summary>
        /// Replaces the first existDevs entry whose MAC matches exactly; a device with no match is
        /// ignored.
        /// </summary>
        private void UpdateDevice(DeviceEntity device)
        {
            for (int i = 0; i < existDevs.Count; i++)
            {
                if (existDevs[i].Mac == device.Mac)
                {
                    existDevs[i] = device;
                    break;
                }
            }
        }

        /// <summary>
        /// Queues a device unless its MAC is already known. existDevs is searched
        /// case-insensitively and newDevs exactly, which still matches because Req2Dev lowercases
        /// MACs. Only a newly queued device is grouped by route IP.
        /// </summary>
        private void SaveDev(DeviceEntity device)
        {
            bool bFound = false;
            if (existDevs != null)
            {
                lock (existDevs)
                {
                    foreach (DeviceEntity d in existDevs)
                    {
                        if (d.Mac.Equals(device.Mac, StringComparison.OrdinalIgnoreCase))
                        {
                            bFound = true;
                            // Returning here skips both the queue and the regrouping for a device
                            // that is already stored.
                            return;
                        }
                    }
                }
            }
            if (!bFound)
            {
                lock (newLock)
                {
                    foreach (DeviceEntity d in newDevs)
                    {
                        if (d.Mac == device.Mac)
                        {
                            bFound = true;
                            break;
                        }
                    }
                    if (!bFound)
                    {
                        newDevs.Add(device);
                        AddDevice2Group(device.Mac, device.RouteIp);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for a flattened announcement; strings without the case-sensitive ua-profile
        /// marker, and requests that Req2Dev rejects, are dropped.
        /// </summary>
        public void HdlReq(string request)
        {
            //只处理包含ua-profile的请求
            if (request.IndexOf("ua-profile") < 0) return;
            DeviceEntity device = Req2Dev(request);
            if (device == null) return;
            SaveDev(device);
        }

        private DeviceEntity Req2Dev(string request)
        {
            //遍历属性拼成字典
            string[] dataArr = request.Split(';');
            string[] pros = { "host", "mac", "model", "rip", "rport", "version", "vendor", "displayname", "number", "hotel", "floor", "room", "srv1reg", "srv2reg", "id" };
            Dictionary<string, string> requestRecord = new Dictionary<string, string>();
            foreach (string data in dataArr)
            {
                foreach (string p in pros)
                {
                    if (data.ToLower().IndexOf(p) < 0)
                    {
                        continue;
                    }
                    if (data.Length < p.Length + 1)
                    {
                        continue;
                    }
                    try
                    {
                        string val = data.Substring(p.Length + 1);
                        val = val.Replace('"', ' ').Trim();
                        requestRecord.Add(p, val);
                    }
                    catch
                    {

                    }
                    break;
                }

            }

            //解析字典，映射到实体
            DeviceEntity device = new DeviceEntity();
            if (requestRecord.ContainsKey("host")) device.Ip = requestRecord["host"];
            if (requestRecord.ContainsKey("mac")) device.Mac = requestRecord["mac"].ToLower();
            if (requestRecord.ContainsKey("model")) device.Model = requestRecord["model"];
            if (requestRecord.ContainsKey("rip")) device.RouteIp = requestRecord["rip"];
            // A non-numeric port or id rejects the request.
            int parsed;
            if (requestRecord.ContainsKey("rport")) { if (!int.TryParse(requestRecord["rport"], out parsed)) return null; device.RoutePort = parsed; }
            if (requestRecord.ContainsKey("version")) device.Version = requestRecord["version"];
            if (requestRecord.ContainsKey("vendor")) device.Vendor = requestRecord["vendor"];
            if (requestRecord.ContainsKey("displayname")) device.DisplayName = requestRecord["displayname"];
            if (requestRecord.ContainsKey("number")) device.Sip = requestRecord["number"];
            if (requestRecord.ContainsKey("hotel")) device.Position1 = requestRecord["hotel"];
            if (requestRecord.ContainsKey("floor")) device.Position2 = requestRecord["floor"];
            if (requestRecord.ContainsKey("room")) device.Position3 = requestRecord["room"];
            if (requestRecord.ContainsKey("srv1reg")) device.RegStateSrv1 = requestRecord["srv1reg"];
            if (requestRecord.ContainsKey("srv2reg")) device.RegStateSrv2 = requestRecord["srv2reg"];
            if (requestRecord.ContainsKey("id")) { if (!int.TryParse(requestRecord["id"], out parsed)) return null; device.Identity = parsed; }
            // A request lacking host is rejected; Model is dereferenced without a null check, so
            // a request lacking model throws below rather than returning null.
            if (device.Ip == null) return null;
            if (device.Ip.Equals("0.0.0.0")) device.Ip = device.RouteIp;

            //配置丢失或格式错误，直接返回
            string mac = device.Mac;
            if (mac == null || mac.Length < 12) return null;
            else
            {
                // Longer values keep their last 12 characters; for example, the 14-character
                // "ab001122334455" becomes "001122334455".
                if (mac.Length > 12) mac = mac.Substring(mac.Length - 12);
            }
            device.Mac = mac;

            string model = device.Model;
            // Spaces and slashes become underscores, so "T 20/P" becomes "T_20_P".
            model = model.Replace(' ', '_');
            model = model.Replace("/", "_");
            device.Model = model;

            device.OwnerId = _userId;
            device.CreateTime = GetCurrentTime();
            // LastTiem holds Unix seconds, the unit that DeviceUtils.DeviceChange compares against
            // its 60-second refresh.
            device.LastTiem = SolmeRo.Utils.DeviceUtils.GetCurrentTimeStamp();

            return device;
        }

        private string GetCurrentTime()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//"2015-12-25 19:20:10"
        }

        /// <summary>
        /// Stops and releases the timer and detaches the ownership-transfer handler; otherwise the
        /// static event would keep this instance reachable and still invoked.
        /// </summary>
        public void Dispose()
        {
            if (updateTimer != null)
            {
                updateTimer.Stop();
                updateTimer.Dispose();
            }
            MiraLin.Utils.DeviceUtils.TransferEvent -= new MiraLin.Utils.DeviceUtils.TransferEventHandler(DeviceOwnerChange);
        }
    }
}
