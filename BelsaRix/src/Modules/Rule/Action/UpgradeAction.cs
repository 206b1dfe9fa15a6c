/*
 * Upgrade rule actions that push a file download to devices. ActionParameter JSON is parsed into a
 * DownloadMethod for each MAC. The Download command points at this server's File/Get endpoint with
 * the relative path, and its size is read from the local file under the application root. A
 * Processing HM_ACT_DOWNLOAD status is recorded before the command goes through
 * AcsUtil.Acs2Device. RuleCheck validates Url and FileType in RuleCondition.ActionCondition, while
 * Upgrade reads ActionParameter. The address and group subclasses also require a Model in the
 * target condition, which the reboot versions do not.
 */
using MiraLin.Entity.Device;
using BelsaRix.AcsServer.Model;
using BelsaRix.Config;
using BelsaRix.Controllers;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Map;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Modules.Network;
using BelsaRix.AcsServer;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Script.Serialization;

namespace BelsaRix.Modules.Rule.Action
{
    /// <summary>
    /// 升级设备
    /// </summary>
    public class UpgradeAction : RuleAction
    {

        public UpgradeAction() { }

        public override bool Do()
        {
            // 如果目标设备集为空,则不执行
            if (TargetList == null || TargetList.Count == 0)
                return false;
            // The result is true once a non-empty list is walked, even if individual upgrades
            // fail.
            foreach (object target in TargetList)
            {
                Do(target);
            }
            return true;
        }

        public override bool Do(object target)
        {
            string mac = (string)target;
            // base.Do runs only after Upgrade reports success.
            return Upgrade(mac) && base.Do(target);
        }

        /// <summary>
        /// 升级
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        private bool Upgrade(string mac)
        {
            // 转换action
            DownloadMethod download = Parse2ActionParameter(ActionParameter);

            string relativePath = download.Url.Replace("\\", "/");
            Download cDownload = new Download(download.CommandKey, "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/en-US/File/Get?file=" + relativePath, download.FileType);
            // The file must exist under the application root, because FileInfo.Length throws
            // FileNotFoundException otherwise.
            cDownload.FileSize = new FileInfo(HttpRuntime.AppDomainAppPath.ToString() + relativePath).Length;
            // The device's target name is the last segment of the original Url.
            cDownload.TargetFileName = Path.GetFileName(download.Url);

            // 生成命令识别码
            cDownload.RequestId = AcsUtil.GetRequestId(mac);
            // 保存到状态表里
            Status status = new Status();
            // The request id keys the status entry, as in RebootAction.
            status.Key = cDownload.RequestId;
            status.Mac = mac;
            status.Type = "Default";
            status.OwnerId = OwnerId;
            status.Action = "HM_ACT_DOWNLOAD";
            status.StatusCode = "Processing";
            status.Method = new JavaScriptSerializer().Serialize(cDownload);
            // 创建时间
            status.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The status is registered before sending, and the id that AddStatus returns is kept
            // in Tr069IdList.
            Tr069IdList.Add(FollowStatus.GetInstance().AddStatus(status.Key, status));
            // The result is whatever Acs2Device reports for this single Download method.
            return AcsUtil.Acs2Device(mac, new List<AbstractMethod>() { cDownload }, GetUsernameByDeviceMac(mac));
        }

        /// <summary>
        /// 解析升级动作
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        private DownloadMethod Parse2ActionParameter(string condition)
        {
            DownloadMethod download = null;
            try
            {
                // Any JSON error is swallowed, and the method returns null.
                download = JsonConvert.DeserializeObject<DownloadMethod>(condition);
            }
            catch { }
            return download;
        }

        public override bool RuleCheck(string condition)
        {
            try
            {
                // 如果条件对象只为空
                if (this.RuleCondition == null)
                    return false;
                // This parses ActionCondition of the stored RuleCondition, not the condition
                // argument.
                DownloadMethod download = Parse2ActionParameter(this.RuleCondition.ActionCondition);
                // 如果这些参数不存在则出错
                if (download != null && download.Url != null && download.Url != string.Empty && download.FileType != null && download.FileType != string.Empty)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// 生成升级目标设备列表
        /// </summary>
        public override void CreateTargets(string condition)
        {
        }
    }

    /// <summary>
    /// 按地址升级
    /// </summary>
    public class UpgradeByAddress : UpgradeAction
    {

        public UpgradeByAddress() { }

        public override bool Do()
        {
            return base.Do();
        }

        public override bool RuleCheck(string condition)
        {
            RuleCondition = Parse2RuleCondition<RuleCondition>(condition);
            // Both AddressId and Model must be non-blank before the download fields are checked.
            AddressCondition AddressCondition = Parse2RuleCondition<AddressCondition>(RuleCondition?.TargetCondition);//解析出规则条件
            // 检查 规则条件(目标集和升级时机) 是否不为空
            if (AddressCondition == null || AddressCondition.AddressId == null || AddressCondition.AddressId.Trim() == string.Empty || AddressCondition.Model == null || AddressCondition.Model.Trim() == string.Empty)
                return false;
            // The base check needs RuleCondition, which was assigned just above.
            return base.RuleCheck(condition);
        }

        public override void CreateTargets(string condition)
        {
            AddressCondition AddressCondition = Parse2RuleCondition<AddressCondition>(condition);
            if(AddressCondition != null)
            {
                AddressCondition.OwnerId = OwnerId;
                TargetList = AddressCondition.GetTargetList();
            }
        }
    }

    /// <summary>
    /// 按分组升级
    /// </summary>
    public class UpgradeByGroup : UpgradeAction
    {

        public UpgradeByGroup() { }

        public override bool Do()
        {
            return base.Do();
        }

        public override bool RuleCheck(string condition)
        {
            RuleCondition = Parse2RuleCondition<RuleCondition>(condition);
            // GroupId, Model and OwnerId inside the JSON must all be non-blank.
            GroupCondition groupCondition = Parse2RuleCondition<GroupCondition>(RuleCondition?.TargetCondition);//解析出规则条件
            // 检查 规则条件(目标集和升级时机) 是否不为空
            if (groupCondition == null || groupCondition.Model == null || groupCondition.Model.Trim() == string.Empty || groupCondition.GroupId == null || groupCondition.GroupId.Trim() == string.Empty || groupCondition.OwnerId == null || groupCondition.OwnerId.Trim() == string.Empty)
                return false;
            return base.RuleCheck(condition);
        }

        public override void CreateTargets(string condition)
        {
            GroupCondition groupCondition = Parse2RuleCondition<GroupCondition>(condition);
            if (groupCondition != null)
            {
                groupCondition.OwnerId = OwnerId;
                // The action's OwnerId replaces the one validated in RuleCheck.
                TargetList = groupCondition.GetTargetList();
            }
        }
    }

    /// <summary>
    /// 按型号升级
    /// </summary>
    public class UpgradeByModel : UpgradeAction
    {

        public UpgradeByModel() { }

        public override bool Do()
        {
            return base.Do();
        }

        public override bool RuleCheck(string condition)
        {
            RuleCondition = Parse2RuleCondition<RuleCondition>(condition);
            // Only Model is required, because ModelCondition has no other filter.
            ModelCondition modelCondition = Parse2RuleCondition<ModelCondition>(RuleCondition?.TargetCondition);//解析出规则条件
            // 检查 规则条件(目标集和升级时机) 是否不为空
            if (modelCondition == null || modelCondition.Model == null || modelCondition.Model.Trim() == string.Empty)
                return false;
            return base.RuleCheck(condition);
        }

        public override void CreateTargets(string condition)
        {
            ModelCondition modelCondition = Parse2RuleCondition<ModelCondition>(condition);
            if (modelCondition != null)
            {
                modelCondition.OwnerId = OwnerId;
                // TargetList stays null when the owner has no device of the model.
                TargetList = modelCondition.GetTargetList();
            }
        }
    }
}
