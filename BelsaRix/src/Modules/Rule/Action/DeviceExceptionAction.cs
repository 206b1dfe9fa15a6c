/*
 * Rule action that mails a device-exception message when AlertCondition yields GroupAlerts.
 * CreateTargets fills TargetList. Do sends once and then sets RuleStatus to Ringing, so later runs
 * stay silent until the targets become empty and the status resets to Original.
 */
using BelsaRix.Modules.Mail;
using BelsaRix.Modules.Rule;
using System.Collections.Generic;
using System.Web;

namespace BelsaRix.Modules.Rule.Action
{
    /// <summary>
    /// 设备异常
    /// </summary>
    public class DeviceExceptionAction : RuleAction
    {
        public DeviceExceptionAction() { }

        public override bool Do()
        {
            bool isSuccess = false;
            // 如果目标设备集为空,则不执行
            if (TargetList == null || TargetList.Count == 0)
            {
                // Resetting to Original lets the next threshold breach send mail again.
                RuleStatus = RuleStatus.Original;
                return isSuccess;
            }
            else if (RuleStatus == RuleStatus.Ringing)
                return isSuccess;

            // Each target must be a GroupAlert or null, because any other type makes the cast
            // throw.
            List<GroupAlert> list = new List<GroupAlert>();
            foreach (object target in TargetList)
            {
                GroupAlert ga = (GroupAlert)target;
                if (ga != null)
                    list.Add(ga);
            }
            MailSender ms = new MailSender();
            isSuccess = ms.SendDeviceExceptionMessage(list);
            // The status changes only on a successful send, so a failed send is tried again on the
            // next Do.
            if (isSuccess)
                RuleStatus = RuleStatus.Ringing;
            return isSuccess;
        }

        public override bool RuleCheck(string condition)
        {
            try
            {
                RuleCondition rc = Parse2RuleCondition<RuleCondition>(condition);
                if(rc != null)
                {
                    AlertCondition AlertCondition = Parse2RuleCondition<AlertCondition>(rc.TargetCondition);
                    // WarningLine must lie in (0, 1]. For example, 0.5 passes, while 0 and 1.2
                    // fail. A malformed condition throws inside the try and yields false.
                    if (rc != null && AlertCondition.WarningLine > 0 && AlertCondition.WarningLine <= 1)
                        return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// 生成升级目标设备列表
        /// </summary>
        public override void CreateTargets(string condition)
        {
            AlertCondition AlertCondition = Parse2RuleCondition<AlertCondition>(condition);
            // The action's OwnerId replaces any owner carried in the condition.
            AlertCondition.OwnerId = OwnerId;
            TargetList = AlertCondition.GetTargetList();
        }
    }
}
