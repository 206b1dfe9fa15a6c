/*
 * Reboot rule actions. For each MAC in TargetList, RebootAction builds a Reboot method with its
 * own request id. It records a Processing status in FollowStatus, keeps the id that AddStatus
 * returns in Tr069IdList, and sends the method to the device through AcsUtil.Acs2Device. The
 * address, group and model subclasses parse the rule JSON in RuleCheck and check the ids they need
 * before deferring to the base check. Their CreateTargets fills TargetList using the action's
 * OwnerId, and Do does nothing until that list exists.
 */
using BelsaRix.AcsServer;
using BelsaRix.AcsServer.Model;
using BelsaRix.Config;
using BelsaRix.Controllers;
using BelsaRix.Modules.Log;
using MiraLin.Entity.Device;
using MiraLin.Entity.Group;
using MiraLin.Entity.Location;
using MiraLin.Entity.Log;
using BelsaRix.Modules.Mail;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Modules.Network;
using BelsaRix.Modules.Rule;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;

namespace BelsaRix.Modules.Rule.Action
{
    /// <summary>
    /// 设备重启action
    /// </summary>
    public class RebootAction : RuleAction
    {
        public RebootAction() 
        {

        }

        public override bool Do()
        {
            Logger.Trace("RuleLog", "RebootAction, invoke do method", LogType.DEBUG);
            // The result is true once a non-empty list is walked, whatever happens to each reboot.
            if (TargetList == null || TargetList.Count == 0)
                return false;
            foreach (object target in TargetList)
            {
                Do(target);
            }
            return true;
        }

        public override bool Do(object target)
        {
            // Targets must be MAC strings, which is what the condition classes produce.
            string mac = (string)target;

            // 新建重启对象
            Reboot reboot = new Reboot();
            // 生成对应的命令识别码
            reboot.RequestId = AcsUtil.GetRequestId(mac);
            // 保存到状态表里
            Status status = new Status();
            // The status entry is keyed by the reboot's request id.
            status.Key = reboot.RequestId;
            status.Mac = mac;
            status.Type = "Default";
            status.OwnerId = OwnerId;
            status.Action = "HM_ACT_REBOOT";
            status.StatusCode = "Processing";
            // The serialized Reboot is kept with the status record.
            status.Method = new JavaScriptSerializer().Serialize(reboot) ;
            // 创建时间
            status.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The status is registered before the command is sent.
            Tr069IdList.Add(FollowStatus.GetInstance().AddStatus(status.Key, status));
            // 长连接到对应的设备
            bool isSuccess = AcsUtil.Acs2Device(mac, new List<AbstractMethod>(){reboot}, GetUsernameByDeviceMac(mac));

            Logger.Trace("RuleLog", "RebootAction, invoke do method, reboot device mac=" + mac, LogType.DEBUG);
            // base.Do runs only when the send succeeded.
            return isSuccess && base.Do(target);
        }

        public override bool RuleCheck(string condition)
        {
            // 检查 规则条件(目标集和升级时机) 是否不为空
            if (this.RuleCondition == null)
                return false;
            // The base check only tests that RuleCondition was set. The subclasses set it before
            // calling here.
            return true;
        }

        /// <summary>
        /// 生成升级目标设备列表
        /// </summary>
        public override void CreateTargets(string condition)
        {
        }
    }

    /// <summary>
    /// 按地址重启设备
    /// </summary>
    public class RebootByAddress : RebootAction
    {

        public RebootByAddress() { }

        public override bool Do()
        {
            return base.Do();
        }

        public override bool RuleCheck(string condition)
        {
            // Assigning RuleCondition here is what lets the base check pass. With a null parse,
            // the ?. below passes null on.
            RuleCondition = Parse2RuleCondition<RuleCondition>(condition);
            AddressCondition AddressCondition = Parse2RuleCondition<AddressCondition>(RuleCondition?.TargetCondition);//解析出规则条件
            // 检查 规则条件(目标集和升级时机) 是否不为空
            if (AddressCondition == null || AddressCondition.AddressId == null || AddressCondition.AddressId.Trim() == string.Empty)
                return false;
            // An address id is the only target field required. Unlike UpgradeByAddress, Model is
            // not needed.
            return base.RuleCheck(condition);
        }

        public override void CreateTargets(string condition)
        {
            AddressCondition AddressCondition = Parse2RuleCondition<AddressCondition>(condition);
            if (AddressCondition != null)
            {
                AddressCondition.OwnerId = OwnerId;
                TargetList = AddressCondition.GetTargetList();
            }
        }
    }

    /// <summary>
    /// 按分组重启设备
    /// </summary>
    public class RebootByGroup : RebootAction
    {

        public RebootByGroup() { }

        public override bool Do()
        {
            return base.Do();
        }

        public override bool RuleCheck(string condition)
        {
            RuleCondition = Parse2RuleCondition<RuleCondition>(condition);
            GroupCondition groupCondition = Parse2RuleCondition<GroupCondition>(RuleCondition?.TargetCondition);//解析出规则条件
            // 检查 规则条件(目标集和升级时机) 是否不为空
            if (groupCondition == null || groupCondition.GroupId == null || groupCondition.GroupId.Trim() == string.Empty|| groupCondition.OwnerId == null || groupCondition.OwnerId.Trim() == string.Empty)
                return false;
            return base.RuleCheck(condition);
        }

        public override void CreateTargets(string condition)
        {
            GroupCondition groupCondition = Parse2RuleCondition<GroupCondition>(condition);
            if (groupCondition != null)
                groupCondition.OwnerId = OwnerId;
            // If parsing fails, TargetList becomes null. The address and model variants instead
            // leave TargetList unchanged when parsing fails.
            TargetList = groupCondition?.GetTargetList();
        }
    }

    /// <summary>
    /// 按型号重启设备
    /// </summary>
    public class RebootByModel : RebootAction
    {

        public RebootByModel() { }

        public override bool Do()
        {
            return base.Do();
        }

        public override bool RuleCheck(string condition)
        {
            RuleCondition = Parse2RuleCondition<RuleCondition>(condition);
            ModelCondition modelCondition = Parse2RuleCondition<ModelCondition>(RuleCondition?.TargetCondition);//解析出规则条件
            // 检查 规则条件(目标集和升级时机) 是否不为空
            if (modelCondition == null || modelCondition.Model == null || modelCondition.Model.Trim() == string.Empty)
                return false;
            return base.RuleCheck(condition);
        }

        public override void CreateTargets(string condition)
        {
            ModelCondition modelCondition = Parse2RuleCondition<ModelCondition>(condition);
            if(modelCondition != null)
            {
                modelCondition.OwnerId = OwnerId;
                // TargetList stays null when the owner has no device of the model.
                TargetList = modelCondition.GetTargetList();
            }
        }
    }
}
