/*
 * Rule action that removes cards. Do removes the target card ids from devices through
 * GenCardManage with the owner's username and TaskIdList, logs the operation, and then deletes the
 * card records. Targets and RuleCheck come from GenCardCondition just as for adding cards.
 */
using System;
using System.Collections.Generic;

using BelsaRix.Modules.CardManagement;

using MiraLin.Entity.Card;


namespace BelsaRix.Modules.Rule.Action
{
    public class GenCardDeleteAction:RuleAction
    {

        public GenCardDeleteAction()
        {
        
        }


        


        public override bool Do()
        {
            if (TargetList == null || TargetList.Count == 0) return false;

            GenCardProxy proxy = new GenCardProxy(OwnerId);
            GenCardManage man = new GenCardManage(OwnerId);
            string username = new MiraLin.Entity.Account.AccountProxy().GetAccountById(OwnerId)?.Username;


            List<string> cardIdList = TargetList.ConvertAll<string>(x => (string)x);

            if (cardIdList != null && cardIdList.Count > 0)
            {
                
                // Records are deleted only at the end because the single-card log below reads the
                // card record.
                man.RemoveCardsFromEgs(username, cardIdList, TaskIdList);
                if (cardIdList.Count == 1)
                {
                    //only one card

                    var card = proxy.GetCardById(cardIdList[0]);
                    // If the record is already gone, a single-card delete writes no log entry.
                    if (card!=null) Log.OperateRecorder.AddLog(OwnerId, username, "UC_MSG_CARD_DEL", card.CardId);
                }
                else
                {
                    // Several cards log only their count; for example, four ids log "4".
                    Log.OperateRecorder.AddLog(OwnerId, username, "UC_MSG_CARD_DEL_MUL", cardIdList.Count.ToString());
                }


                proxy.DeleteCards(cardIdList);
            }

            // Reports success whenever there was at least one target.
            return true;

        }

        public override bool RuleCheck(string condition)
        {
            try
            {
                RuleCondition ruleCondition = this.Parse2RuleCondition<RuleCondition>(condition);

                if (ruleCondition != null)
                {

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
