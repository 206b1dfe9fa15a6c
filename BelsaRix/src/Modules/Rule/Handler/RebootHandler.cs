/*
 * Handler chosen for RuleType "Reboot". It runs the base Execute only when the prepared action is
 * a RebootAction; any other action is skipped and the run is not counted as a success.
 */
using System;

using BelsaRix.Core;
using MiraLin.Entity.Rule;
using BelsaRix.Config;
using BelsaRix.Modules.Rule.Action;

namespace BelsaRix.Modules.Rule.Handler
{
    public class RebootHandler:AbRuleHandler
    {

        public RebootHandler()
            : this(null)
        { 
            
        
        }

        public RebootHandler(RuleArgs rule)
            : base(rule)
        { }

        public override void Execute()
        {

            if (RArgs.Action as RebootAction != null)
            {
                base.Execute();
            }
        }
    }
}
