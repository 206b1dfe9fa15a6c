/*
 * Singleton background service that polls rules on its own thread. Each cycle loads active rules,
 * starts a new handler for every sync rule, and passes the async rules to the manager's passive
 * pool. FiltPassiveRule runs pooled rules for a single incoming target. ForceStart and ForceStop
 * drive the loop through the Running flag and the worker thread, and ReportStatus exposes that
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaRix.Modules.Log;
using BelsaRix.Config;
using System.Threading;
using MiraLin.Entity.Rule;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using System.Reflection;


namespace BelsaRix.Modules.Rule
{
    public class RuleServer:StatusMonitor
    {

        
        #region members & attributes
        /// <summary>
        /// Milliseconds slept after each cycle ends, so cycles start at least five seconds apart.
        /// </summary>
        private const int SLEEP_TIME = 5000;
        public bool Running { get; private set; }
        /// <summary>
        /// Created on the first GetInstance call; Instance returns null until then.
        /// </summary>
        private static RuleServer _ruleServer = null;
        #endregion

        #region methods

        private Thread _procThd = null;
        private RuleManager _ruleMgr = null;

        private RuleServer()
        {
            _ruleMgr = new RuleManager();
 
            _procThd = new Thread(new ThreadStart(Handle));
            Running = false;
        }
        
        public static RuleServer GetInstance()
        {
              if (_ruleServer == null) _ruleServer = new RuleServer();

            return _ruleServer;
        }
         

        public static RuleServer Instance
        {
            get
            {
                return _ruleServer;
            }
        }

        private void Handle()
        {
            while(Running)
            {
                // A failed cycle is logged and the next one still runs.
                try
                {
                    // Stays null when there are no async rules. UpdatePassiveRulePool then empties
                    // the pool and calls Finished on every handler it held.
                    List<RuleArgs> passiveRuleList = null; 
                    var valRuleList = _ruleMgr.GetValidRules();

                    if (valRuleList != null && valRuleList.Count > 0)
                    {
                        if(valRuleList.Keys.Contains(ExecuteMode.Sync) && valRuleList[ExecuteMode.Sync].Count>0)
                        {
                            foreach(RuleArgs ruleArgs in valRuleList[ExecuteMode.Sync])
                            {
                                Logger.Trace("RuleLog", "rule server handle rule, type=" + ruleArgs.RuleType, LogType.DEBUG);
                                // Sync rules get a new handler each cycle. Only the shared status
                                // dictionary and the stored rule log carry over between runs.
                                ExecuteRule(ruleArgs);
                            }
                        }
                        if (valRuleList.Keys.Contains(ExecuteMode.Async) && valRuleList[ExecuteMode.Async].Count > 0)
                        {
                        
                            passiveRuleList = valRuleList[ExecuteMode.Async];
                        }
                    }


                    _ruleMgr.UpdatePassiveRulePool(passiveRuleList);
                }
                catch (Exception ex) when (!(ex is ThreadAbortException))
                {
                    Logger.Trace("RuleLog", "rule server cycle failed: " + ex.Message, LogType.ERROR);
                }

                Thread.Sleep(SLEEP_TIME);
            }
        }

       

        #region private methods

       

        /// <summary>
        /// 执行规则
        /// </summary>
        /// <param name="rule"></param>
        private void ExecuteRule(RuleArgs rule)
        {
            // A rule type with no handler class gives null, and the rule is skipped.
            var ruleHandler = _ruleMgr.GetRuleHandler(rule);

            Logger.Trace("RuleLog", "rule server execute rule, get rule instance", LogType.DEBUG);
            if (ruleHandler!=null)
            {

                Logger.Trace("RuleLog", "rule server execute rule, start", LogType.DEBUG);
                ruleHandler.Start();
            }
        }

        #endregion

       

        /// <summary>
        /// 被动执行的规则，，有数据入队时就要检测一次
        /// </summary>
        /// <param name="target"></param>
        public void FiltPassiveRule(string target)
        {

            if (target == null || target.Trim() == string.Empty) return;
            
            // Takes the manager's pool lock, so it waits while a cycle rebuilds the pool.
            _ruleMgr.DoPassiveRule4Target(target);
            
        }

        #region server
        public ModuleStatus ReportStatus()
        {
            ModuleStatus st = new ModuleStatus();
            // Reports the declaring type's full name and a localized module name looked up by key.
            st.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            st.ModuleName = LangHelper.GetLangByKey(null, "HS_RULE_SRV", "");

            st.Enable = Running;
            return st;
        }

        public bool InRunning()
        {
            return Running;
        }
      
        /// <summary>
        /// Stops any current thread first. Because ForceStop clears _procThd, a new Thread is
        /// always created below. Returns false if the start throws.
        /// </summary>
        public bool ForceStart()
        {
            if (Running) Running = false;
            ForceStop();

            try
            {
                if (_procThd == null) _procThd = new Thread(new ThreadStart(Handle));
                // Set before the start, or the new loop can see false and end at once.
                Running = true;
                _procThd.Start();
            }
            catch 
            {
                Running = false;
            }

            return Running;

        }

        public bool ForceStop()
        {
            // Clearing Running ends the loop at its next check, and Abort ends the thread at once.
            // The loop's catch filter lets ThreadAbortException through instead of logging it as a
            // failed cycle.
            Running = false;
            if (_procThd != null)
            {
                try
                {
                    _procThd.Abort();
                }
                catch
                {

                }
                finally
                {
                    _procThd = null;
                }

            }
            return !Running;
        }

        #endregion
        #endregion
    }
}
