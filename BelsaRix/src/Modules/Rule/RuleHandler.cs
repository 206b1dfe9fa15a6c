/*
 * Data passed between the rule layers. RuleArgs bundles a stored rule with its type name, active
 * window and action. RuleCondition is the parsed JSON condition: it names the action class and
 * holds its action and target parts as nested JSON strings.
 */
using System;
using System.Collections.Generic;
using MiraLin.Entity.Rule;
using BelsaRix.Config;
using BelsaRix.Core;
using MiraLin.Entity.Card;
using Newtonsoft.Json;
using MiraLin.Entity.Device;
using MiraLin.Entity.Account;
using BelsaRix.Modules.CardManagement;

namespace BelsaRix.Modules.Rule
{
    public class RuleArgs
    {
        public RuleEntity Rule { get; set; }

        /// <summary>
        /// 类别
        /// </summary>
        public string RuleType { get; set; }
        /// <summary>
        /// 有效时间
        /// </summary>
        public ExecuteTime ExecTime { get; set; }
        public RuleAction Action { get; set; }

        public RuleArgs()
        {
 
        }
    }

    public class RuleCondition
    {
        public RuleCondition()
        {
        }

        public string ActionName { get; set; }
        public string ActionCondition { get; set; }
        public string TargetCondition { get; set; }

        /// <summary>
        /// Null by default; subclasses return their parsed targets.
        /// </summary>
        public virtual List<object> GetTargetList()
        {
            return null;
        }
     
    }


}
