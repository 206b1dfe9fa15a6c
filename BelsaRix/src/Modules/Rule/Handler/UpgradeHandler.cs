/*
 * Handler chosen for RuleType "Upgrade". It runs the base Execute only when the prepared action is
 * an UpgradeAction; any other action is skipped and the run is not counted as a success.
 */
using System;

using BelsaRix.Core;
using MiraLin.Entity.Rule;
using BelsaRix.Config;
using BelsaRix.Modules.Rule.Action;

namespace BelsaRix.Modules.Rule.Handler
{
    public class UpgradeHandler:AbRuleHandler
    {

        public UpgradeHandler()
            : this(null)
        { 
            
        
        }

        public UpgradeHandler(RuleArgs rule)
            : base(rule)
        { }

        public override void Execute()
        {

            if (RArgs.Action as UpgradeAction != null)
            {
                base.Execute();
            }
        }
    }
}
