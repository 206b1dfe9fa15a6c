/*
 * Rule action that pushes stored cards to devices. CreateTargets turns the GenCardCondition JSON
 * into card ids, and Do loads those cards, dispatches them with the owner's username and
 * TaskIdList, and writes one operation log entry. RuleCheck accepts a condition only when its
 * target part has a parseable StartTime and at least one card id.
 */
using System;
using System.Collections.Generic;

using BelsaRix.Modules.CardManagement;
using MiraLin.Entity.Card;
using Newtonsoft.Json;
using BelsaRix.Core;
using BelsaRix.Config;
using MiraLin.Entity;
using MiraLin.Entity.Device;

namespace BelsaRix.Modules.Rule.Action
{
    public class GenCardAddAction:RuleAction
    {
        public GenCardAddAction()
        {
        
        }

        public override bool Do()
        {
            // An empty list, including the null that GenCardCondition gives before its start time,
            // reports failure, so Finished does not close the rule.
            if (TargetList == null || TargetList.Count == 0) return false;
            
            string username = new MiraLin.Entity.Account.AccountProxy().GetAccountById(OwnerId)?.Username;
            // Targets are cast to string, and a target of any other type throws here.
            List<string> cardIdList = TargetList.ConvertAll<string>(x => (string)x);

            List<GenCardEntity> cardList = new GenCardProxy(OwnerId).GetCardsByIds(cardIdList);
            if (cardList != null && cardList.Count > 0)
            {
                new GenCardManage(OwnerId).DispatchCards2Egses(cardList, username, TaskIdList);
                // One card logs its card id and several log the count, so three cards log "3".
                if (cardList.Count == 1)
                {
                    Log.OperateRecorder.AddLog(OwnerId, username, "UC_MSG_CARD_ADD", cardList[0].CardId);
                }
                else
                {
                    Log.OperateRecorder.AddLog(OwnerId, username, "Add (_FLAG1_) user card", cardList.Count.ToString());
                }
            }

            // Returns true even when no card matched the ids.
            return true;
        }

        public override bool RuleCheck(string condition)
        {
            try
            {
                RuleCondition ruleCondition = this.Parse2RuleCondition<RuleCondition>(condition);

                if (ruleCondition != null)
                {

                    // TargetCondition is itself a JSON string, parsed a second time as
                    // GenCardCondition.
                    GenCardCondition genCardCondition = this.Parse2RuleCondition<GenCardCondition>(ruleCondition.TargetCondition);


                    DateTime time;
                    if (genCardCondition != null && DateTime.TryParse(genCardCondition.StartTime, out time) && genCardCondition.GenCardIdList != null && genCardCondition.GenCardIdList.Count > 0) return true;
                }
            }
            catch
            { }

            return false;
        }

        public override void CreateTargets(string condition)
        {

            //parse target condition json string 
            GenCardCondition genCardCondition = this.Parse2RuleCondition<GenCardCondition>(condition);
            if (genCardCondition != null)
            {
                TargetList = genCardCondition.GetTargetList();
            }
        }

    }
}
