/*
 * Handler chosen for RuleType "CardDelete". Its Execute runs the action only when it is a
 * GenCardDeleteAction, and otherwise skips it, leaving ActionResult unchanged for Finished to
 * read.
 */
using System;

using BelsaRix.Core;
using MiraLin.Entity.Rule;
using BelsaRix.Config;


using BelsaRix.Modules.Rule.Action;

namespace BelsaRix.Modules.Rule.Handler
{
    public class CardDeleteHandler:AbRuleHandler
    {

        public CardDeleteHandler():this(null)
        { 
        
        
        }

        public CardDeleteHandler(RuleArgs rule)
            : base(rule)
        { 
            
        
        }
        public override void Execute()
        {
            if (RArgs.Action as GenCardDeleteAction != null)
            {
                base.Execute();
            }
            
        }
    }
}
