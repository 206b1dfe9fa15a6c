/*
 * Turns an address-scoped rule condition into the MAC addresses of the devices that match it. The
 * address is loaded for the owner, the devices in its location ids are fetched, and they are
 * narrowed by exact Model and Version when those are set. Callers get null instead of an empty
 * list whenever there is no target.
 */
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using BelsaRix.Modules.Map;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BelsaRix.Modules.Rule.Action
{
    /// <summary>
    /// 按地址设备升级条件
    /// </summary>
    public class AddressCondition : RuleCondition
    {
        /// <summary>
        /// 隶属者ID
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 地址ID
        /// </summary>
        public string AddressId { get; set; }
        /// <summary>
        /// 版本号
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// 型号
        /// </summary>
        public string Model { get; set; }

        public override List<object> GetTargetList()
        {
            // 目标设备列表
            List<object> targetList = null;
            // Ids made only of whitespace count as missing.
            if (OwnerId == null || OwnerId.Trim() == string.Empty || AddressId == null || AddressId.Trim() == string.Empty)
            {
                return targetList;
            }
            AddressEntity address = new AddressProxy(OwnerId).GetAddressById(AddressId);
            if (address == null)
            {
                return targetList;
            }
            List<DeviceEntity> devices = new DeviceBinder(OwnerId).GetDevicesInAddress(address.LocationIds);
            if (devices == null || devices.Count == 0)
            {
                return targetList;
            }
            else
            {
                // Each filter applies only when it is non-blank. When both are set, they combine
                // as AND; for example, Model X with Version 2.0 keeps only X devices on 2.0.
                if (Model != null && Model.Trim() != string.Empty)
                    devices = devices.Where(x => x.Model == Model).ToList();
                if (Version != null && Version.Trim() != string.Empty)
                    devices = devices.Where(x => x.Version == Version).ToList();

                // Null is returned when the filters remove every device.
                targetList = null;
                if (devices != null && devices.Count > 0)
                {
                    targetList = new List<object>();
                    // MACs are stored as object. The actions cast them back to string.
                    devices.ForEach(x => targetList.Add(x.Mac));
                }

                return targetList;
            }
        }
    }
}
