/*
 * Handler chosen for RuleType "CardAdd". Its Execute runs the action only when it is a
 * GenCardAddAction. The parameterless constructor, used through reflection, passes null, and RArgs
 * is set afterwards.
 */
using System;

using BelsaRix.Core;
using MiraLin.Entity.Rule;
using BelsaRix.Config;
using BelsaRix.Modules.Rule.Action;

namespace BelsaRix.Modules.Rule.Handler
{
    public class CardAddHandler:AbRuleHandler
    {

        public CardAddHandler()
            : this(null)
        { 
            
        
        }
        public CardAddHandler(RuleArgs rule):base(rule)
        { }
       

        public override void Execute()
        {
            if (RArgs.Action as GenCardAddAction != null)
            {
                base.Execute();
            }
         
            
        }
    }
}
