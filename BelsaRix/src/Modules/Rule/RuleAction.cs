/*
 * Base for rule actions. It holds the owner, the targets, the targets already executed and the id
 * lists copied into the rule log, with default methods that do nothing or report failure.
 * ConditionCheck and Parse2RuleCondition turn JSON condition strings into condition objects, and
 * GetUsernameByDeviceMac resolves a device owner's username.
 */
using System;
using System.Collections.Generic;

using BelsaRix.Core;
using MiraLin.Entity.Rule;
using Newtonsoft.Json;
using BelsaRix.Modules.Log;
using MiraLin.Entity.Device;
using MiraLin.Entity.Account;

namespace BelsaRix.Modules.Rule
{
    /// <summary>
    /// Base action. Subclasses are found by name under BelsaRix.Modules.Rule.Action and must have a
    /// public constructor with no parameters.
    /// </summary>
    public class RuleAction
    {
        public string OwnerId { get; set; }

        /// <summary>
        /// 目标设备列表, 设备MAC
        /// </summary>
        public List<object> TargetList { get; set; }
        /// <summary>
        /// 已执行的目标设备列表
        /// </summary>
        public List<object> ExecutedTargetList { get; set; }
        /// <summary>
        /// 动作附带参数
        /// </summary>
        public string ActionParameter { get; set; }


        /// <summary>
        /// 规则状态，由执行引擎种设备列表决定，规则动作无法改变这一状态
        /// 执行后动作能改变这一状态，如果规则状态需要在下一次执行时仍被下一个动作执行延续，
        /// 需要记录下来下一次执行时使用，
        /// 规则状态将在规则执行完毕时写入数据库
        /// 
        /// </summary>
        public RuleStatus RuleStatus { get; set; }

        /// <summary>
        /// Set nowhere in this class; subclasses may use it.
        /// </summary>
        protected RuleCondition RuleCondition { get; set; }


        public List<string> Tr069IdList { get; set; }
        public List<string> TaskIdList { get; set; }


        /// <summary>
        /// All four lists start empty, so callers can add to them at once, until CreateTargets
        /// replaces TargetList, possibly with null.
        /// </summary>
        public RuleAction()
        {
            TargetList = new List<object>();
            ExecutedTargetList = new List<object>();
            TaskIdList = new List<string>();
            Tr069IdList = new List<string>();
        }

        /// <summary>
        /// Does nothing and returns false, so a handler using it never closes its rule.
        /// </summary>
        public virtual bool Do()
        {
            return false;
        }

        /// <summary>
        /// Only records the target and reports success. With targets A,B, calling it for A leaves B
        /// as the one RuleManager still matches.
        /// </summary>
        public virtual bool Do(object target)
        {
            ExecutedTargetList.Add(target);
            return true;
        }


        public virtual void CreateTargets(string condition)
        {
            

        }
        /// <summary>
        /// Returns false by default, so ConditionCheck rejects any action type that does not
        /// override it.
        /// </summary>
        public virtual bool RuleCheck(string condition)
        {
            return false;
        }

        /// <summary>
        /// 条件类别是否正确
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public static bool ConditionCheck(string condition)
        {
            // Instantiates the action class named in the JSON, as GetRuleAction does, and lets it
            // check the full condition; any parse, lookup or cast error yields false.
            bool isCheck = false;
            try
            {
                RuleCondition ruleCondition = JsonConvert.DeserializeObject<RuleCondition>(condition);

                Type type = Type.GetType("BelsaRix.Modules.Rule.Action." + ruleCondition.ActionName);
                RuleAction action = (RuleAction)type.Assembly.CreateInstance("BelsaRix.Modules.Rule.Action." + ruleCondition.ActionName);

               isCheck = action.RuleCheck(condition);
            }
            catch
            {
            }

            return isCheck;

        }

        /// <summary>
        /// Returns null for null or empty input and for JSON that fails to deserialize.
        /// </summary>
        public T Parse2RuleCondition<T>(string condition) where T : RuleCondition
        {
            if (condition == null || condition == string.Empty) return null;

            T theCondition = null;
            try
            {
                theCondition = JsonConvert.DeserializeObject<T>(condition);

            }
            catch
            {
            }

            return theCondition;
        }

        /// <summary>
        /// 通用方法，通过mac查找用户
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public string GetUsernameByDeviceMac(string mac)
        {
            // A null Manage.Instance or an unknown MAC returns null, as does a device whose owner
            // account is not found.
            DeviceEntity device=Manage.Instance?.GetDeviceByMac(mac);
            if(device!=null)
            {
                AccountProxy proxy = new AccountProxy();
                AccountEntity account = proxy.GetAccountById(device.OwnerId);

                if (account != null) return account.Username;
            }
            return null;
        }



    }
}
