/*
 * Loads active rules and runs passive ones. GetValidRules gathers each account's time-bound and
 * perpetual rules for both modes, converts them to RuleArgs and groups them by ExecuteMode. The
 * async group feeds UpdatePassiveRulePool, which keeps prepared handlers matched by rule id.
 * DoPassiveRule4Target runs one pooled handler that still has the given target pending. Both pool
 * methods hold the same lock, so a target never runs while the pool is being rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MiraLin.Entity.Rule;
using MiraLin.Entity.Account;
using BelsaRix.Modules.Log;

using BelsaRix.Config;

namespace BelsaRix.Modules.Rule
{
    public class RuleManager
    {

        /// <summary>
        /// Read and replaced only under a lock on _poolLock. Rebuilding the pool swaps this reference,
        /// so code must never cache it.
        /// </summary>
        private List<AbRuleHandler> _passivePool = null;

        private readonly object _poolLock = new object();

        public RuleManager()
        {
            _passivePool = new List<AbRuleHandler>();
        }


        /// <summary>
        /// 获取有效规则列表
        /// </summary>
        /// <returns></returns>
        public Dictionary<ExecuteMode, List<RuleArgs>> GetValidRules()
        {
            // Time-bound rules are queried with the local time formatted as yyyy-MM-dd HH:mm:ss;
            // perpetual rules are fetched without a time.
            string currTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            List<AccountEntity> accountList = new AccountProxy().All();

            // With no accounts the result is null rather than an empty dictionary; the server loop
            // treats both as nothing to run.
            if (accountList == null || accountList.Count == 0) return null;

            Dictionary<ExecuteMode, List<RuleArgs>> valRuleList = new Dictionary<ExecuteMode, List<RuleArgs>>();
            foreach(AccountEntity account in accountList)
            {
                List<RuleEntity> ruleList = new List<RuleEntity>();
                RuleProxy proxy = new RuleProxy(account.IdString);
                var syncRuleList = proxy.GetRuleList(false, ExecuteMode.Sync, currTimeString);
                var perpetualSyncRuleList = proxy.GetPerpetualRuleList(false, ExecuteMode.Sync) ;
                var asyncRuleList = proxy.GetRuleList(false, ExecuteMode.Async, currTimeString);
                var perpetualAsyncRuleList = proxy.GetPerpetualRuleList(false, ExecuteMode.Async);


                if (syncRuleList != null && syncRuleList.Count > 0) ruleList.AddRange(syncRuleList);
                if (perpetualSyncRuleList != null && perpetualSyncRuleList.Count > 0) ruleList.AddRange(perpetualSyncRuleList);
                if (asyncRuleList != null && asyncRuleList.Count > 0) ruleList.AddRange(asyncRuleList);
                if (perpetualAsyncRuleList != null && perpetualAsyncRuleList.Count > 0) ruleList.AddRange(perpetualAsyncRuleList);

                if (ruleList.Count == 0) continue;

                foreach(RuleEntity ruleEntity in ruleList)
                {
                    RuleArgs ruleArgs = RuleEntity2RuleArgs(ruleEntity);

                    // Rules whose times can't be parsed and that are not perpetual come back null
                    // and are skipped.
                    if (ruleArgs == null) continue;
                    
                    

                    // A mode gets its list on first use, so a mode with no rules has no key.
                    if (valRuleList.Keys == null
                        || !valRuleList.Keys.Contains<ExecuteMode>(ruleEntity.ExecMode))
                    {
                        List<RuleArgs> rules = new List<RuleArgs>();
                        rules.Add(ruleArgs);
                        valRuleList.Add(ruleEntity.ExecMode, rules);
                    }
                    else valRuleList[ruleEntity.ExecMode].Add(ruleArgs);
                }
            }

            return valRuleList;
        }

        /// <summary>
        /// 触发被动执行动作
        /// </summary>
        /// <param name="target"></param>
        public void DoPassiveRule4Target(string target)
        {
            if (target == null || target.Trim() == string.Empty) return;
            lock (_poolLock)
            {

                // Takes the first handler in pool order that lists the target and has not yet
                // executed it. If two passive rules share a target, the earlier one runs first and
                // the other runs on a later call, once the first has recorded the target.
                AbRuleHandler passiveRuleHandler = _passivePool
                        .Where(x => x.RArgs.Action.TargetList.Contains(target) && !x.RArgs.Action.ExecutedTargetList.Contains(target))
                        .FirstOrDefault();

                if (passiveRuleHandler != null)
                {
                    // Start runs once per handler. It rebuilds the action through Prepare and sets
                    // IsStarted, and later calls go straight to ExecuteSingle.
                    if (!passiveRuleHandler.IsStarted) passiveRuleHandler.Start();
                    passiveRuleHandler.ExecuteSingle(target);
                }
            }
        }

        /// <summary>
        /// 更新被动执行的规则
        /// </summary>
        /// <param name="ruleArgsList"></param>
        public void UpdatePassiveRulePool(List<RuleArgs> ruleArgsList)
        {
            lock (_poolLock)
            {
                // Rebuilt each cycle: a pooled handler with the same rule id is kept with its
                // state, and otherwise a new one is created.
                List<AbRuleHandler> newRulePool = new List<AbRuleHandler>();
                if (ruleArgsList != null)
                {
                    foreach (RuleArgs newRule in ruleArgsList)
                    {
                        AbRuleHandler findRuleHandler = _passivePool
                            .Where(x => x.RArgs.Rule.IdString == newRule.Rule.IdString)
                            .FirstOrDefault();

                        if (findRuleHandler == null)
                        {
                            findRuleHandler = GetRuleHandler(newRule);
                            if (findRuleHandler == null)
                            {
                                // A rule whose type has no handler class is left out of the pool.
                                continue;
                            }
                            // Without Prepare the new handler would have no action, and the target
                            // lookup would fail on it.
                            findRuleHandler.Prepare();          //new created rule need to prepare his action instance

                        }
                        else
                        {
                            // A kept handler only refreshes its targets, dropping ones it already
                            // executed, so its executed list survives across cycles.
                            findRuleHandler.UpdateTargets();    //update the target list ready to execute
                        }

                        newRulePool.Add(findRuleHandler);
                    }
                }
                
                //finished those rule that won't excute unless restart the server
                foreach(AbRuleHandler handler in _passivePool)
                {
                    // Handlers whose rule is no longer among the active async rules get Finished,
                    // which saves their status and may mark the rule finished.
                    if (!newRulePool.Contains(handler)) handler.Finished();
                }
                _passivePool = newRulePool;
            }
        }

        
        #region private methods
        /// <summary>
        /// Maps RuleType "X" to class BelsaRix.Modules.Rule.Handler.XHandler. An unknown type
        /// returns null.
        /// </summary>
        public AbRuleHandler GetRuleHandler(RuleArgs ruleArgs)
        {
            

            // Null for an empty type or any lookup or creation error. The type is trimmed, so "
            // Reboot " gives RebootHandler. RArgs is set afterwards because reflection uses the
            // parameterless constructor, which passes null.
            if (ruleArgs == null || ruleArgs.RuleType == null || ruleArgs.RuleType.Trim().Length == 0) return null;
            try
            {
                string typeString = ruleArgs.RuleType.Trim();
                Type type = Type.GetType("BelsaRix.Modules.Rule.Handler." + typeString + "Handler");
                AbRuleHandler ruleHandler = (AbRuleHandler)type.Assembly.CreateInstance("BelsaRix.Modules.Rule.Handler." + typeString + "Handler");
                if (ruleHandler != null) ruleHandler.RArgs = ruleArgs;

                return ruleHandler;
            }
            catch
            {
                return null;

            }

        }

        
        /// <summary>
        /// 从Rule属性，获取RuleArgs参数
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        private RuleArgs RuleEntity2RuleArgs(RuleEntity rule)
        {
            // Action is left unset here; Prepare fills it later.
            RuleArgs ruleArgs = new RuleArgs();

            ruleArgs.Rule = rule;
            ruleArgs.RuleType = rule.RuleType;

            DateTime sTime;
            DateTime eTime;
            // If either GMT string fails to parse, only a rule with StartTime and EndTime both "0"
            // is kept, with the widest window from MinValue to MaxValue; any other rule returns
            // null.
            if (!DateTime.TryParse(rule.StartTimeGMT, out sTime) || !DateTime.TryParse(rule.EndTimeGMT, out eTime))
            {
                if(rule.StartTime=="0" && rule.EndTime=="0")
                {
                    sTime = DateTime.MinValue;
                    eTime = DateTime.MaxValue;
                }
                else
                {
                    return null;
                }
            }

            ExecuteTime time = new ExecuteTime();
            time.StartTime = sTime;
            time.EndTime = eTime;
            ruleArgs.ExecTime = time;
            return ruleArgs;
        }
        #endregion

    }
}
