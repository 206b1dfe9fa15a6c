/*
 * Target condition for card rules. It yields the card ids as targets only once the local time has
 * reached StartTime, and gives null before then or when no ids are listed.
 */
using System;
using System.Collections.Generic;


using MiraLin.Entity.Card;

namespace BelsaRix.Modules.Rule.Action
{
    public class GenCardCondition:RuleCondition
    {


        public string StartTime { get; set; }

        public List<string> GenCardIdList { get; set; }

        public override List<object> GetTargetList()
        {
            DateTime startTime= DateTime.Parse(this.StartTime);
            if (DateTime.Now < startTime) return null;
            if (GenCardIdList != null && GenCardIdList.Count > 0) return new List<object>(GenCardIdList);

            return null;
        }
    }
}
