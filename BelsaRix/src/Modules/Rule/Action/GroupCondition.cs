/*
 * Turns a group-scoped condition into MAC addresses. It pages through every device in the group,
 * narrows them by exact Model and Version when those are set, and returns the MACs, or null when
 * none remain.
 */
using MiraLin.Entity.Device;
using BelsaRix.Modules.Map;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BelsaRix.Modules.Rule.Action
{
    /// <summary>
    /// 按分组设备升级条件
    /// </summary>
    public class GroupCondition : RuleCondition
    {
        /// <summary>
        /// 隶属者ID
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 分组ID
        /// </summary>
        public string GroupId { get; set; }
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
            List<object> macList;
            // Only null is rejected here, so empty strings still pass through to the device query.
            if (OwnerId == null || GroupId == null)
            {
                return null;
            }
            int pageIndex = 0;
            DeviceProxy dProxy = new DeviceProxy();
            long total;
            List<DeviceEntity> devices = new List<DeviceEntity>();
            // Paging starts at 0 and ends at the first null or empty page. The total count is not
            // used.
            while (true)
            {
                List<DeviceEntity> tmp = dProxy.GetDevicesByGroup(OwnerId, pageIndex, GroupId, null, null, out total);
                if (tmp == null || tmp.Count == 0)
                {
                    break;
                }
                devices.AddRange(tmp);
                pageIndex++;
            }
            // Blank filters are skipped. Two set filters combine as AND.
            if (Model != null && Model.Trim() != string.Empty)
                devices = devices.Where(x => x.Model == Model).ToList();
            if (Version != null && Version.Trim() != string.Empty)
                devices = devices.Where(x => x.Version == Version).ToList();

            // Null, not an empty list, signals that no device matched.
            macList = null;
            if (devices != null && devices.Count > 0)
            {
                macList = new List<object>();
                devices.ForEach(x => macList.Add(x.Mac));
            }

            return macList;
        }
    }
}
