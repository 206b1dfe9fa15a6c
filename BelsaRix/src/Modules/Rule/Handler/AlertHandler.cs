/*
 * Handler chosen for RuleType "Alert". Execute runs only when the prepared action is a
 * DeviceExceptionAction; otherwise ActionResult stays false on a new handler and Finished does not
 * close the rule.
 */
using System;
using MiraLin.Entity.Rule;
using BelsaRix.Config;
using BelsaRix.Core;

using BelsaRix.Modules.Rule.Action;

namespace BelsaRix.Modules.Rule.Handler
{
    public class AlertHandler : AbRuleHandler
    {

        public AlertHandler()
            : this(null)
        { 
            
        
        }
        public AlertHandler(RuleArgs rule):base(rule)
        { }
        public override void Execute()
        {

            if (RArgs.Action as DeviceExceptionAction != null)
            {
                base.Execute();
            }
        }
    }
}
