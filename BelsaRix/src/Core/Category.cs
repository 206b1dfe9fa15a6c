/*
 * Groups devices by the text of the IP address their packets come from, keeping one device list
 * per address in a dictionary that every helper reads and writes under a lock on that dictionary.
 * UpdateDeviceTribe is the only public method. It finds the device's current group by MAC and
 * moves the device, or its whole group, to the group for the new address. Devices whose RouteIp
 * changes as a result are recorded in ChangedDeviceList.
 */
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BelsaRix.Core
{
    /// <summary>
    /// 按设备的路由地址管理设备的分组归属。
    /// </summary>
    public class Category
    {
        /// <summary>
        /// 当相关终端设备信息发生改变时(如软件版本号、注册状态等)，该字段会保存该数据变量。
        /// 调用者完成处理逻辑后应该手动清理该数据。
        /// </summary>
        public List<DeviceEntity> ChangedDeviceList { get; private set; }

        /// <summary>
        /// 用于保存按分组区分的设备字典。
        /// key为分组的标识，value是设备集合。
        /// </summary>
        private Dictionary<string,List<DeviceEntity>> _tribeDict = null;
        public Category()
        {
            _tribeDict = new Dictionary<string, List<DeviceEntity>>();
            ChangedDeviceList = new List<DeviceEntity>();
        }

        /// <summary>
        /// 更新设备的分组归属。
        /// </summary>
        /// <param name="device">设备.</param>
        /// <param name="endPoint">设备对应的地址.</param>
        public void UpdateDeviceTribe(DeviceEntity device,IPEndPoint endPoint){
            string tribeFlag = endPoint.Address.ToString();
            // Null when no group holds a device with this MAC, which is the case for a device seen
            // for the first time.
            string originTribe = GetDeviceTribe(device.Mac);
            bool isExisted = TribeExisted(tribeFlag);
            List<DeviceEntity> deviceList = null;   //迁移过程中被顺带迁移的设备集合
            if(originTribe == null){
                if(!isExisted) AddNewTribe(tribeFlag);
                AddDevice2Tribe(device,tribeFlag);
            }else{
                // Same address as before: nothing moves and the RouteIp block below is skipped, so
                // nothing is queued.
                if(originTribe == tribeFlag) return;
                if(!isExisted){
                    AddNewTribe(tribeFlag);
                    // The list is fetched before RemoveTribe drops the key, and that same list
                    // instance is then appended to the new group.
                    deviceList = GetAllDeviceByTribe(originTribe);
                    RemoveTribe(originTribe);
                    TribeMigrate(deviceList,tribeFlag);
                }else{
                    // The target group already exists, so only this device moves and its former
                    // group mates stay where they are.
                    RemoveDeviceFromTribe(device,originTribe);
                    AddDevice2Tribe(device,tribeFlag);
                }
            }
            // Nothing is recorded unless RouteIp differs. After a whole-group move every moved
            // device gets the new RouteIp and all of them are queued; otherwise only this device
            // is queued.
            if(device.RouteIp != tribeFlag){
                device.RouteIp = tribeFlag;
                if(deviceList == null) deviceList = new List<DeviceEntity>(){ device };
                foreach (var item in deviceList) item.RouteIp = tribeFlag;
                ChangedDeviceList.AddRange(deviceList);
            }
        }
        /// <summary>
        /// 从分组中移除设备。
        /// </summary>
        /// <param name="device">设备.</param>
        /// <param name="tribe">分组标识.</param>
        private void RemoveDeviceFromTribe(DeviceEntity device,string tribe){
            if(device == null || tribe == null || tribe.Trim().Length == 0) return;
            lock (_tribeDict) {
                // The entry removed is the one matched by MAC, which need not be the same instance
                // as the argument.
                var libDevice = _tribeDict[tribe].Where(item => item.Mac == device.Mac).ToList()[0];
                _tribeDict[tribe].Remove(libDevice);
            }
        }
        /// <summary>
        /// 获取指定分组下的所有设备。
        /// </summary>
        /// <returns>分组下所有设备.</returns>
        /// <param name="tribe">分组标识.</param>
        private List<DeviceEntity> GetAllDeviceByTribe(string tribe){
            if(tribe == null || tribe.Trim().Length == 0) return null;
            List<DeviceEntity> deviceList = null;
            lock (_tribeDict) {
                // Returns the list stored in the dictionary itself, not a copy.
                deviceList = _tribeDict[tribe];
            }
            return deviceList;
        }
        private void RemoveTribe(string tribe){
            if(tribe == null || tribe.Trim().Length == 0) return;
            lock (_tribeDict) {
                _tribeDict.Remove(tribe);
            }
        }
        private void TribeMigrate(List<DeviceEntity> deviceList,string tribe){
            // A null or empty list does nothing; the target key must already exist, which
            // UpdateDeviceTribe ensures by calling AddNewTribe first.
            if(deviceList == null || deviceList.Count == 0 || tribe == null || tribe.Trim().Length == 0) return;
            lock (_tribeDict) {
                _tribeDict[tribe].AddRange(deviceList);
            }
        }
        private void AddNewTribe(string tribe){
            if(tribe == null || tribe.Trim().Length == 0) return;
            lock (_tribeDict) {
                // Dictionary.Add throws on a duplicate key, so callers check TribeExisted before
                // calling this.
                _tribeDict.Add(tribe,new List<DeviceEntity>());
            }
        }
        private void AddDevice2Tribe(DeviceEntity device,string tribe){
            if(device == null || tribe == null || tribe.Trim().Length == 0) return;
            lock (_tribeDict) {
                _tribeDict[tribe].Add(device);
            }
        }
        private bool TribeExisted(string tribe){
            lock (_tribeDict) { 
                if(_tribeDict == null || _tribeDict.Count == 0) return false;
                return _tribeDict.Keys.Contains(tribe);
            }
        }
        private string GetDeviceTribe(string mac){
            if(mac == null || mac.Trim().Length == 0) return null;
            lock (_tribeDict){
                if(_tribeDict == null || _tribeDict.Count == 0) return null;
                // Linear scan over every group and its devices; the first group that contains the
                // MAC is returned.
                foreach (var item in _tribeDict) {
                    if(item.Value.Any(device => device.Mac == mac)){
                        return item.Key;
                    }
                }
                return null;
            }
        }
    }
}
