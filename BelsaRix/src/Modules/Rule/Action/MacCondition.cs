/*
 * Target condition that copies a list of device MAC strings into a new object list. A null or
 * empty list gives null rather than an empty list.
 */
using System;
using System.Collections.Generic;

namespace BelsaRix.Modules.Rule.Action
{
    public class MacCondition:RuleCondition
    {
        public List<string> Macs { get; set; }

        public override List<object> GetTargetList() 
        {
            List<object> ret = null;

            if (Macs != null && Macs.Count > 0)
            {
                ret = new List<object>();
                ret.AddRange(Macs);

            }

            return ret;
        }
    }
}
