/*
 * Turns a batch of UDP status packets from devices into updates of the pooled device and CPE
 * entities held by Manage. Handle first parses each packet's name=value text into a DeviceEntity
 * and keeps only the latest packet per MAC. It then copies changed fields onto the pooled device
 * and raises or clears SIP registration alerts. Next, it records each MAC's sender address as the
 * CPE's UDP connection address and checks whether another CPE shares that reflected address.
 * Results build up in the four public collections; nothing in this class clears them.
 */
using MiraLin.Entity.Acs;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MiraLin.Utils;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Provision;
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BelsaRix.Core
{
    /// <summary>
    /// Udp数据报处理器。
    /// </summary>
    public class UdpHandler{
        /// <summary>
        /// 当相关终端设备信息发生改变时(如软件版本号、注册状态等)，该字段会保存该数据变量。
        /// 调用者完成处理逻辑后应该手动清理该数据。
        /// </summary>
        public List<DeviceEntity> ChangedDeviceList { get; private set; }
        /// <summary>
        /// 当Cpe中的逻辑发生改变，将保存本次处理后结果。
        /// 用户完成处理逻辑后需做数据清理。
        /// </summary>
        public List<CpeEntity> ChangedCpeList{ get; private set; }
        /// <summary>
        /// 新生成的Alert集合字典，与当前用户对应。
        /// </summary>
        public Dictionary<string,List<AlertEntity>> NewAlertDict{ get; private set; }
        /// <summary>
        /// 设备的EndPoint对照表，key是设备mac号，value是设备对应的EndPoint。
        /// 用于VOIP ACCOUNT的UDP地址映射表刷新时使用。
        /// </summary>
        public Dictionary<string,IPEndPoint> DeviceEndPointDict{ get; private set; }

        /// <summary>
        /// 维护的Udp业务句柄。
        /// </summary>
        private Manage _manage = null;
        /// <summary>
        /// Handle uses this Manage instance without a null check for pool lookups and conflict
        /// records.
        /// </summary>
        public UdpHandler(Manage mange){
            _manage = mange;
            ChangedDeviceList = new List<DeviceEntity>();
            ChangedCpeList = new List<CpeEntity>();
            NewAlertDict = new Dictionary<string, List<AlertEntity>>();
            DeviceEndPointDict = new Dictionary<string,IPEndPoint>();
        }
        /// <summary>
        /// 处理设备上传的UDP数据包。
        /// </summary>
        /// <param name="packetList">设备上传Udp原始数据包.</param>
        public void Handle(List<UdpPacket> packetList){
            if(packetList == null || packetList.Count == 0) return;
            //包转换成设备实体
            List<DeviceEntity> deviceList = new List<DeviceEntity>();
            //包装Udp包对应的设备mac
            foreach (var packet in packetList) {
                DeviceEntity device = Parse2Device(packet);
                if(device != null){
                    deviceList.Add(device);
                    // A later packet from the same MAC overwrites the endpoint, so each entry
                    // holds the most recent sender address; entries from earlier calls remain.
                    if(DeviceEndPointDict.ContainsKey(device.Mac)) DeviceEndPointDict[device.Mac] = packet.RemoteEndPoint;
                    else DeviceEndPointDict.Add(device.Mac,packet.RemoteEndPoint);
                }
            }
            if(deviceList.Count > 0){
                //过滤收到包中mac号重复的设备实体,以最后一个保留为准
                deviceList = deviceList.Where((x, i) => deviceList.FindLastIndex(z => z.Mac == x.Mac) == i).ToList();
                List<String> macList = deviceList.Select(item => item.Mac).ToList();
                //找到设备维护池中的mac对应对象
                List<DeviceEntity> originDeviceList = _manage.GetDevicesByMacs(macList);
                // Devices not found in the pool get no field, parameter or alert updates.
                if(originDeviceList != null && originDeviceList.Count > 0){
                    foreach (var device in deviceList) {
                        foreach (var originDevice in originDeviceList) {
                            if(originDevice.Mac == device.Mac){
                                // Order matters here. The parameter and registration checks
                                // compare against the pooled values, so they must run before
                                // UpdateDevice copies the new values over them.
                                originDevice.LastTiem = TimeUtil.CurrentTimeStamp;
                                //更新账户相关的参数(用于更新账户向导)
                                UpdateParameterValues(originDevice,device);
                                //更新注册异常告警
                                UpdateRegisterException(originDevice,device);
                                //做有变更的设备的比对更新
                                if(UpdateDevice(originDevice,device)){
                                    // Only devices with a copied field or a refreshed timestamp
                                    // are queued.
                                    ChangedDeviceList.Add(originDevice);
                                }
                                break;
                            }
                        }
                        TraceLogger.Trace(device.OwnerId,device.Mac,null,TraceLogType.INFO);
                    }
                }
            }
            //构建CpeEntity并进行Cpe的地址映射
            if(DeviceEndPointDict.Count > 0){
                // Looks up every MAC in DeviceEndPointDict, including MACs left over from earlier
                // Handle calls.
                List<CpeEntity> originCpeList = _manage.GetCpesByMacs(DeviceEndPointDict.Keys.ToList());
                foreach (var endPoint in DeviceEndPointDict) {
                    CpeEntity cpe = new CpeEntity();
                    cpe.Mac = endPoint.Key;
                    cpe.UdpConnReqAddress = endPoint.Value.Address.ToString() + ":" + endPoint.Value.Port;
                    if(originCpeList != null && originCpeList.Count > 0){
                        foreach (var originCpe in originCpeList) {
                            if(endPoint.Key == originCpe.Mac){
                                if(UpdateCpe(originCpe,cpe)){
                                    ChangedCpeList.Add(originCpe);
                                    // A changed address drops any conflict recorded for this CPE;
                                    // the reflection check below may record a new one.
                                    _manage.ConflictCollection.UnbindConflict(originCpe.Mac);
                                }
                                break;
                            }
                        }
                    }
                    //虚拟CPE地址池存在并且放射地址冲突
                    var virCpePool = _manage.CopyVirCpePool();
                    // The virtual CPE pool is copied once per endpoint; a missing or empty pool
                    // skips the check.
                    if(virCpePool != null && virCpePool.Count > 0) UpdateReflectConflict(cpe,virCpePool,endPoint.Value);
                }
            }
        }
        /// <summary>
        /// 更新反射地址的冲突。
        /// </summary>
        /// <param name="cpe">Cpe.</param>
        /// <param name="originCpeList">Origin cpe list.</param>
        /// <param name="endPoint">设备的真实地址。</param>
        /// <returns>反射地址是否冲突。</returns>
        private bool UpdateReflectConflict(CpeEntity cpe,List<CpeEntity> originCpeList,IPEndPoint endPoint){
            bool isConfict = false;
            foreach (var originCpe in originCpeList) {
                // A conflict is another CPE (a different MAC) with the identical ip:port string;
                // only the first such CPE is handled.
                if(cpe.UdpConnReqAddress == originCpe.UdpConnReqAddress && cpe.Mac != originCpe.Mac){
                    var oldConfict = _manage.ConflictCollection.GetConflictCpe(originCpe.Mac);
                    // The alert and the conflict record are created only when no record exists yet
                    // for the pool CPE. The conflict request to the sender is still sent on every
                    // match.
                    if(oldConfict == null){
                        AlertEntity alert = new AlertEntity();
                        alert.Mac = originCpe.Mac;
                        alert.OwnerId = originCpe.OwnerId;
                        alert.Type = WarnType.WORK_ERROR;
                        alert.Level = AlertLevel.WARNING;
                        alert.Remark = "["+ cpe.Mac +"] AND ["+ originCpe.Mac +"] REFLECT ADDRESS CONFLICT";
                        //通知用户更改SipPassword
                        SpawnAlert(originCpe.OwnerId,alert);
                        //添加冲突记录
                        _manage.ConflictCollection.NewConflict(originCpe);
                    }
                    //发送唯一性Sip账户密码更改通知
                    if(UdpServer.Instance != null) UdpServer.Instance.ConflictRequest(cpe.Mac,endPoint);
                    isConfict = true;
                    break;
                }
            }
            return isConfict;
        }

        private void SpawnAlert(string ownerId,AlertEntity alert){
            // Alerts without an owner are dropped; others are appended to the owner's list, which
            // is created on first use.
            if(ownerId == null || ownerId.Trim().Length == 0) return;
            if(NewAlertDict.Keys != null && NewAlertDict.Keys.Contains(ownerId)) NewAlertDict[ownerId].Add(alert) ;
            else NewAlertDict.Add(ownerId,new List<AlertEntity>(){alert});
        }

        private bool UpdateCpe(CpeEntity  originCpe,CpeEntity cpe){
            bool isChanged = false;
            // A pooled CPE with no address yet always counts as changed.
            if(originCpe.UdpConnReqAddress != null){
                if(originCpe.UdpConnReqAddress != cpe.UdpConnReqAddress){
                    originCpe.UdpConnReqAddress = cpe.UdpConnReqAddress;
                    isChanged = true;
                }
            }else{
                originCpe.UdpConnReqAddress = cpe.UdpConnReqAddress;
                isChanged = true;
            }
            return isChanged;
        }
        private bool UpdateRegisterException(DeviceEntity originDevice,DeviceEntity device){
            bool isClear = false;
            if(originDevice.RegStateSrv1 != device.RegStateSrv1){
                DeviceAssistant assistant = new DeviceAssistant();
                string oSip1 = assistant.GetSipByLine(originDevice.RegStateSrv1,1);
                string nSip1 = assistant.GetSipByLine(device.RegStateSrv1,1);
                string oSip2 = assistant.GetSipByLine(originDevice.RegStateSrv1,2);
                string nSip2 = assistant.GetSipByLine(device.RegStateSrv1,2);
                //验证代码: 100: Trying 180:响铃 200:OK
                if(oSip1 == "200" && nSip1 != "200" && nSip1 != "100" && nSip1 != "0"){//产生异常告警
                    // An alert is raised when a line leaves "200" for any code other than 200, 100
                    // or 0. For example, old 200 and new 403 raises it; new 100 or 0 does not.
                    TraceLogger.Trace(originDevice.OwnerId,originDevice.Mac,"sip1=" + nSip1,TraceLogType.DEVICE_WARINING);
                    isClear = true;
                }else if(oSip1 != "200" && nSip1 == "200"){//清理异常告警
                    // A return to 200 from any other code clears this MAC's SIP_ERROR alerts; if
                    // OnlineChecker was never created, this does nothing.
                    TraceLogger.Trace(originDevice.OwnerId,originDevice.Mac,"sip1=" + nSip1,TraceLogType.DEVICE_WARINING);
                    //解开对应的异常告警
                    OnlineChecker.Instance?.UnbindAlert(originDevice.Mac,WarnType.SIP_ERROR);
                }
                if(oSip2 == "200" && nSip2 != "200" && nSip2 != "100" && nSip2 != "0"){//产生异常告警
                    TraceLogger.Trace(originDevice.OwnerId,originDevice.Mac,"sip2=" + nSip2,TraceLogType.DEVICE_WARINING);
                    isClear = true;
                }else if(oSip2 != "200" && nSip2 == "200"){//清理异常告警
                    TraceLogger.Trace(originDevice.OwnerId,originDevice.Mac,"sip2=" + nSip2,TraceLogType.DEVICE_WARINING);
                    //解开对应的异常告警
                    OnlineChecker.Instance?.UnbindAlert(originDevice.Mac,WarnType.SIP_ERROR);
                }
                // A single alert covers both lines and is added to NewAlertDict rather than stored
                // here; the return value reports whether it was raised.
                if(isClear){
                    AlertEntity tempAlert = new AlertEntity();
                    tempAlert.Mac = originDevice.Mac;
                    tempAlert.OwnerId = originDevice.OwnerId;
                    tempAlert.Type = WarnType.SIP_ERROR;
                    tempAlert.Level = AlertLevel.WARNING;
                    tempAlert.Remark = "Device("+ originDevice.Mac +") Register Exception, Server1: " + nSip1 + " & Server2: " + nSip2;
                    SpawnAlert(originDevice.OwnerId,tempAlert);
                }
            }
            return isClear;
        }
        /// <summary>
        /// 更新账户向导需要的参数。
        /// </summary>
        /// <returns><c>true</c>, if parameter values was updated, <c>false</c> otherwise.</returns>
        /// <param name="originDevice">Origin device.</param>
        /// <param name="device">Device.</param>
        private bool UpdateParameterValues(DeviceEntity originDevice,DeviceEntity device){
            bool isChanged = false;
            // Display name and SIP number changes are pushed as "displayname" and "number".
            // UpdateFinished runs only when at least one of them was pushed.
            ParameterUpdater updater = new ParameterUpdater(originDevice.Mac);
            if(originDevice.DisplayName != device.DisplayName){
                updater.UpdateUdpParamValue("displayname",device.DisplayName,true);
                isChanged = true;
            }
            if(originDevice.Sip != device.Sip){
                updater.UpdateUdpParamValue("number",device.Sip,true);
                isChanged = true;
            }
            if(isChanged) updater.UpdateFinished();
            return isChanged;
        }
        private bool UpdateDevice(DeviceEntity originDevice,DeviceEntity device){
            bool isChanged = false;
            // Each differing field is copied onto the pooled device, and any copy makes the result
            // true.
            if(originDevice.Version != device.Version){
                originDevice.Version = device.Version;
                isChanged = true;
            }
            if(originDevice.Vendor != device.Vendor){
                originDevice.Vendor = device.Vendor;
                isChanged = true;
            }
            if(originDevice.DisplayName != device.DisplayName){
                originDevice.DisplayName = device.DisplayName;
                isChanged = true;
            }
            if(originDevice.Sip != device.Sip){
                originDevice.Sip = device.Sip;
                isChanged = true;
            }
            if(originDevice.Position1 != device.Position1){
                originDevice.Position1 = device.Position1;
                isChanged = true;
            }
            if(originDevice.Position2 != device.Position2){
                originDevice.Position2 = device.Position2;
                isChanged = true;
            }
            if(originDevice.Position3 != device.Position3){
                originDevice.Position3 = device.Position3;
                isChanged = true;
            }
            if(originDevice.RegStateSrv1 != device.RegStateSrv1){
                originDevice.RegStateSrv1 = device.RegStateSrv1;
                isChanged = true;
            }
            if(originDevice.RegStateSrv2 != device.RegStateSrv2){
                originDevice.RegStateSrv2 = device.RegStateSrv2;
                isChanged = true;
            }
            if(originDevice.Ip != device.Ip){
                originDevice.Ip = device.Ip;
                isChanged = true;
            }
            //距离上次更新时间超过50秒则标记为已变更
            long currentTime = TimeUtil.CurrentTimeStamp;
            if(currentTime - originDevice.LastTiem > 50){
                originDevice.LastTiem = currentTime;
                isChanged = true;
            }
            return isChanged;
        }
        /// <summary>
        /// 将数据包转换成设备实体(会检索数据的正确性)。
        /// </summary>
        /// <returns>返回转化后的设备实体(数据检索不通过或发送异常则返回null).</returns>
        /// <param name="packet">数据包.</param>
        private DeviceEntity Parse2Device(UdpPacket packet){
            if(packet == null) return null;
            // Content is '&'-separated pieces split at the first '=', so "a=b=c" yields name "a"
            // and value "b=c". Pieces with no '=' or nothing after it are skipped.
            var paramSet = packet.PacketContent.Split('&');
            if(paramSet != null){
                DeviceEntity device = new DeviceEntity();
                DeviceAssistant ass = new DeviceAssistant(device);
                foreach (string piece in paramSet) {
                    int index = piece.IndexOf("=");
                    if(index >= 0 && piece.Length > (index + 1)){
                        string name = piece.Substring(0,index);
                        string val = piece.Substring(index + 1);
                        // Blank names or values are skipped, so they never overwrite a value set
                        // earlier in the same packet; a later non-blank repeat of a key does.
                        if(name == null || name.Trim().Length == 0 || val == null || val.Trim().Length == 0){
                            continue;
                        }
                        switch(name){
                            case "mac":
                                device.Mac = val.Trim();
                                break;
                            case "version":
                                device.Version = val.Trim();
                                break;
                            case "vendor":
                                device.Vendor = val.Trim();
                                break;
                            case "positionA":
                                device.Position1 = val.Trim();
                                break;
                            case "positionB":
                                device.Position2 = val.Trim();
                                break;
                            case "positionC":
                                device.Position3 = val.Trim();
                                break;
                            case "ip":
                                device.Ip = val.Trim();
                                break;
                            case "seq":
                                // A seq above 5 sets the NAT error flag, for example seq=7; an
                                // unparsable value reads as 0 and passes false.
                                int tempSeq = 0;
                                int.TryParse(val.Trim(),out tempSeq);
                                device.SetNatError(tempSeq > 5);
                                break;
                            default:
                                // Any other name goes to the DeviceAssistant that is bound to this
                                // device.
                                ass.ParseDeviceSipInfos(name,val);
                                break;
                        }
                    }
                }
                // When the MAC fails DeviceUtil.MacCheck the result is null, and Handle then skips
                // both the device and its endpoint.
                if(DeviceUtil.MacCheck(device.Mac)) return device;
            }
            return null;
        }
   }
}
