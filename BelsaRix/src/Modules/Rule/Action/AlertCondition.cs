/*
 * Decides whether the share of a group's devices that have uncleared alerts reaches WarningLine.
 * It pages through the group's devices to collect MACs, fetches their alerts, and counts distinct
 * alerting MACs. When the ratio is high enough, it returns a list with a single GroupAlert.
 * GroupAlert carries the group name, the threshold and every uncleared alert for
 * DeviceExceptionAction to mail.
 */
using MiraLin.Entity.Device;
using MiraLin.Entity.Group;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BelsaRix.Modules.Rule.Action
{
    public class GroupAlert
    {
        public string GroupName { get; set; }
        public List<AlertEntity> AlertList { get; set; }
        public float WarningLine { get; set; }
    }

    /// <summary>
    /// 按分组设备告警条件
    /// </summary>
    public class AlertCondition : RuleCondition
    {
        /// <summary>
        /// 隶属者ID
        /// </summary>
        public string OwnerId { get; set; }
        public string GroupId { get; set; }
        public float WarningLine { get; set; }

        public override List<object> GetTargetList()
        {
            // A zero line returns null, so it never triggers.
            if (WarningLine == 0f)
                return null;
            
            List<object> result = null;
            DeviceProxy proxy = new DeviceProxy();
            List<string> macList = new List<string>();

            int pageIndex = 0;
            // Pages start at 0 and stop at the first null or empty page. The total count is not
            // used.
            while(true)
            {
                long total;
                List<DeviceEntity> tmp = proxy.GetDevicesByGroup(OwnerId, pageIndex, GroupId, null, null, out total);
                if (tmp == null || tmp.Count == 0)
                {
                    break;
                }
                tmp.ForEach(delegate (DeviceEntity x)
                {
                    macList.Add(x.Mac);
                });
                pageIndex++;
            }
            if (macList == null || macList.Count == 0)
                return result;            

            AlertProxy AlertProxy = new AlertProxy(OwnerId);
            // Only alerts with IsClear false take part.
            List<AlertEntity> AlertList = AlertProxy.GetAlertsByMacs(macList).Where(x => x.IsClear == false)?.ToList();
            if (AlertList == null || AlertList.Count == 0)
                return result;
            List<string> AlertMacList = new List<string>();
            // A device with several alerts counts once in the ratio.
            foreach (AlertEntity item in AlertList)
            {
                if (!AlertMacList.Contains(item.Mac))
                    AlertMacList.Add(item.Mac);
            }
            // The name is null if the group cannot be found.
            string groupName = new GroupProxy(OwnerId).GetGroupById(GroupId)?.GroupName;
            // The float casts avoid integer division, since 3/10 in integers is 0. For example, 3
            // alerting devices out of 10 gives 0.3, which triggers at WarningLine 0.3 but not at
            // 0.35.
            if ((float)AlertMacList.Count / (float)macList.Count >= WarningLine)
            {
                GroupAlert groupAlert = new GroupAlert();
                groupAlert.GroupName = groupName;
                groupAlert.WarningLine = WarningLine;
                groupAlert.AlertList = AlertList;
                if (result == null)
                    result = new List<object>();
                result.Add(groupAlert);
            }
            return result;
        }
    }
}
