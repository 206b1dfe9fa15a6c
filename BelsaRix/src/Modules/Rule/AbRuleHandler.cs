/*
 * Base for rule handlers. Start rebuilds the rule's action from its JSON condition and checks that
 * action and the time window. For sync rules it then runs UpdateTargets, Execute and Finished
 * between the BeforeExecute and AfterExecuted events, while ExecuteSingle runs the action on one
 * target for passive use. A static dictionary keyed by rule id and shared by all instances carries
 * each action's RuleStatus from one run to the next. Every AfterExecuted raise writes a rule log
 * of unexecuted targets, which UpdateTargets reads back for sync rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BelsaRix.Modules.Log;
using BelsaRix.Config;
using MiraLin.Entity.Rule;
using Newtonsoft.Json;



namespace BelsaRix.Modules.Rule
{
    public abstract class AbRuleHandler
    {

        public event EventHandler BeforeExecute;
        public event EventHandler AfterExecuted;

        /// <summary>
        /// Keyed by rule IdString and shared by every handler; GetRuleAction copies a stored status
        /// into each new action built for the same rule.
        /// </summary>
        private static Dictionary<string, RuleStatus> _ruleStatusList;

        public Exception ErrorException { get; set; }

        public RuleArgs RArgs { get; set; }

        public bool IsStarted { get; private set; }

        protected bool ActionResult { get; set; }


        /// <summary>
        /// Subclasses' parameterless constructors pass null here, and RuleManager sets RArgs
        /// afterwards. The CreateRuleLog subscription means each AfterExecuted raise, from Start or
        /// ExecuteSingle, writes one log entry.
        /// </summary>
        public AbRuleHandler(RuleArgs rule)
        {

            if (_ruleStatusList == null) _ruleStatusList = new Dictionary<string, RuleStatus>();

            RArgs = rule;


            AfterExecuted += new EventHandler(CreateRuleLog);

        }

       
        /// <summary>
        /// 外部触发，启动规则
        /// </summary>
        public void Start()
        {

            // Prepare replaces RArgs.Action. If the condition is empty or fails its check, the
            // action becomes null and CheckRule fails below.
            Prepare();

            if (!CheckRule())
            {

                // No event is raised and IsStarted is not set, so a passive caller will try Start
                // again next time.
                ErrorException = new ArgumentException();
                Logger.Trace("RuleLog", "AbRuleHandler, check rule incorrect", LogType.DEBUG);
            }
            else
            {

                // Set before the mode switch, so RuleManager.DoPassiveRule4Target does not call
                // Start on this handler again.
                IsStarted = true;

                switch (RArgs.Rule.ExecMode)
                {
	                case ExecuteMode.Sync:

                        InvokeBeforeExecuteEvent();


                        // Order matters: targets are narrowed before Execute, and Finished stores
                        // the status before the AfterExecuted log is written.
                        UpdateTargets();
			            Execute();
                        Finished();

                        InvokeAfterExecutedEvent();

                        break;


                    case ExecuteMode.Async:

                        
		
		                break;
                }

            }

            
        
        }

        /// <summary>
        /// 被动执行时剔除已执行的设备
        /// </summary>
        public virtual void UpdateTargets()
        {
            
            // For sync rules the stored log decides the targets: its UnExecDeviceList replaces the
            // whole list. For example, targets A,B,C with a log listing only C leave C.
            switch (RArgs.Rule.ExecMode)
            {
                case ExecuteMode.Sync:

                    var logProxy = new MiraLin.Entity.Rule.RuleLogProxy(RArgs.Rule.OwnerId);
                    var ruleLog = logProxy.GetRuleLogByRuleId(RArgs.Rule.IdString);

                    if (ruleLog != null)
                    {
                        RArgs.Action.TargetList = new List<object>(ruleLog.UnExecDeviceList);
                    }
                

                
                    break;

                case ExecuteMode.Async:

                    // A fresh action recomputes targets from the condition, and anything this
                    // action already executed is removed. Targets A,B,C with A executed give B,C.
                    // Only the list is copied over, so ExecutedTargetList is kept.
                    var theAction = CreateAction();
                    
                    if (theAction.TargetList != null && theAction.TargetList.Count > 0
                        && RArgs.Action.ExecutedTargetList != null && RArgs.Action.ExecutedTargetList.Count > 0)
                    {

                        foreach (var executed in RArgs.Action.ExecutedTargetList)
                        {
                            theAction.TargetList.Remove(executed);
                        }
                    }

                    RArgs.Action.TargetList = theAction.TargetList;

                    break;
            }
        }

        /// <summary>
        /// 被动执行某个目标
        /// </summary>
        /// <param name="target"></param>
        public virtual void ExecuteSingle(object target)
        {



            InvokeBeforeExecuteEvent();

            // The base RuleAction.Do(target) adds the target to ExecutedTargetList. That keeps the
            // pool from matching the target again and leaves it out of the log's unexecuted list.
            ActionResult = RArgs.Action.Do(target);

            InvokeAfterExecutedEvent();



        }
        public virtual void Prepare()
        {
            if (_ruleStatusList == null) _ruleStatusList = new Dictionary<string, RuleStatus>();

            // Each call builds a new action, so the previous action's executed list is dropped.
            RArgs.Action = CreateAction();
        }

        public virtual RuleAction CreateAction()
        {
            return GetRuleAction(RArgs.Rule.Condition);
        }

        /// <summary>
        /// Instantiates BelsaRix.Modules.Rule.Action plus ActionName from the JSON by reflection.
        /// TargetCondition feeds CreateTargets and ActionCondition becomes ActionParameter. Any
        /// parse or creation error returns null.
        /// </summary>
        public RuleAction GetRuleAction(string condition)
        {

            if (condition == null || condition.Trim().Length == 0) return null;
            if (!RuleAction.ConditionCheck(condition)) return null;
            try
            {

                RuleCondition ruleCondition = JsonConvert.DeserializeObject<RuleCondition>(condition);

                Type type = Type.GetType("BelsaRix.Modules.Rule.Action." + ruleCondition.ActionName);
                RuleAction action = (RuleAction)type.Assembly.CreateInstance("BelsaRix.Modules.Rule.Action." + ruleCondition.ActionName);

                action.OwnerId = RArgs.Rule.OwnerId;
                action.CreateTargets(ruleCondition.TargetCondition);
                action.ActionParameter = ruleCondition.ActionCondition;

                // A status saved by an earlier Finished for the same rule id carries into the new
                // action.
                if (_ruleStatusList != null && _ruleStatusList.Keys != null && _ruleStatusList.Keys.Contains<string>(RArgs.Rule.IdString))
                {
                    action.RuleStatus = _ruleStatusList[RArgs.Rule.IdString];
                }
                return action;
            }
            catch
            {
                return null;
            }

        }


        public virtual void Execute()
        {
            
            ActionResult=RArgs.Action.Do();
            

        }


        /// <summary>
        /// An existing entry is overwritten, but a new entry is added only when the status is not
        /// NormalBegin. A successful run of a non-perpetual rule then saves the rule as finished
        /// and drops its entry.
        /// </summary>
        public virtual void Finished()
        {
            var status = RArgs.Action.RuleStatus;

            //存储规则
            if (_ruleStatusList.Keys != null && _ruleStatusList.Keys.Contains<string>(RArgs.Rule.IdString))
            {

                _ruleStatusList[RArgs.Rule.IdString] = status;
                
            }
            else
            {
                if (status != RuleStatus.NormalBegin)_ruleStatusList.Add(RArgs.Rule.IdString, status);
            }

            if (ActionResult && !CheckRuleIsPerpetual())
            {
                //ready to finished the rule
                RuleProxy proxy = new RuleProxy(RArgs.Rule.OwnerId);
                RArgs.Rule.Finished = true;
                proxy.Update(RArgs.Rule);


                //remove from rule status list
                lock (_ruleStatusList)
                {
                    if(_ruleStatusList.ContainsKey(RArgs.Rule.IdString))_ruleStatusList.Remove(RArgs.Rule.IdString);
                }
            }
            
        }

        #region private
        private bool CheckRule()
        {
            return CheckRuleIsLegal() && RuleValid();
        }

        private bool RuleValid()
        {
            if (RArgs == null) return false;
            if (RArgs.ExecTime == null) return false;

            return RArgs.ExecTime.Valid();
        }

        private bool CheckRuleIsLegal()
        {
            if (RArgs == null) return false;
            if (RArgs.Action == null) return false;
            

            return true;
        }

        /// <summary>
        /// Perpetual means both StartTime and EndTime strings are "0"; Finished never marks such
        /// rules finished.
        /// </summary>
        private bool CheckRuleIsPerpetual()
        {
            if (RArgs == null) return false;
            if (RArgs.Rule == null) return false;

            return RArgs.Rule.StartTime == "0" && RArgs.Rule.EndTime == "0";
        }




        private void InvokeBeforeExecuteEvent()
        {
            if (BeforeExecute != null)
            {
                BeforeExecute(this, null);
            }
        }
        private void InvokeAfterExecutedEvent()
        {
            if (AfterExecuted != null)
            {
                AfterExecuted(this, null);
            }
        }


        /// <summary>
        /// Each target is cast to string. UpdateTargets later reads UnExecDeviceList back as the
        /// next target list for sync rules.
        /// </summary>
        private void CreateRuleLog(object sender, EventArgs e)
        {
            if (RArgs == null || RArgs.Rule == null || RArgs.Action == null) return ; 

            RuleLogEntity ruleLog = new RuleLogEntity();
            ruleLog.RuleId = RArgs.Rule.IdString;
            ruleLog.Tr069IdList = RArgs.Action.Tr069IdList;
            ruleLog.TaskIdList = RArgs.Action.TaskIdList;
            ruleLog.UnExecDeviceList = new List<string>();

            var myAction = RArgs.Action;
            if (myAction.TargetList != null && myAction.TargetList.Count > 0)
            {
                foreach (string mac in myAction.TargetList)
                {
                    if (!myAction.ExecutedTargetList.Contains(mac)) ruleLog.UnExecDeviceList.Add(mac);
                }
            }


            RuleLogProxy proxy = new RuleLogProxy(RArgs.Rule.OwnerId);
            proxy.AddRuleLogs(new List<RuleLogEntity>() { ruleLog });
        }

        #endregion
    }
}
