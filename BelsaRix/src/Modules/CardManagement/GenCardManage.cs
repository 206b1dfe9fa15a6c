/*
 * Manages one owner's general cards. It finds which devices hold a card, detaches cards from
 * addresses, pushes added or changed cards to devices, removes cards from devices and schedules
 * timed add and delete rules. Device membership is read from DOC records, whose general card lists
 * name the cards each MAC holds. Newly dispatched cards instead reach devices by address through
 * AddressDeviceProvider. Pushes go out as tasks registered with AcsProcessTaskManager and started
 * only when registration is accepted. Time limits become two Settime rules, one adding and one
 * deleting the cards, stored through RuleProxy.
 */
using BelsaRix.AcsServer.Task;
using BelsaRix.AcsServer.Task.Card;
using BelsaRix.Controllers;
using BelsaRix.Modules.Map;
using BelsaRix.Modules.Rule;
using BelsaRix.Modules.Rule.Action;
using BelsaRix.Utils;
using MiraLin.Entity;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity.Rule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace BelsaRix.Modules.CardManagement
{
    public class GenCardManage
    {
        private AddressDeviceProvider _addrDeviceProvider = null;

        private AddressProxy _addrProxy = null;

        private GenCardProxy _cardProxy = null;

        private AddressManage _addrManage = null;

        /// <summary>
        /// This proxy is created without an owner; each call either passes _ownerId or reads DOCs
        /// for all owners.
        /// </summary>
        private DOCProxy _docProxy = null;

        private string _ownerId = null;

        public GenCardManage(string ownerId)
        {
            _addrDeviceProvider = new AddressDeviceProvider(ownerId);
            _addrProxy = new AddressProxy(ownerId);
            _cardProxy = new GenCardProxy(ownerId);
            _addrManage = new AddressManage(ownerId);
            _docProxy = new DOCProxy();
            _ownerId = ownerId;
        }

        /// <summary>
        /// Scans only this owner's DOCs and collects the MACs whose general card list contains
        /// cardId. It returns null rather than an empty list when nothing matches.
        /// </summary>
        public List<String> GetMacsByKeepCard(string cardId)
        {
            List<DOCEntity> docEntityList = _docProxy.GetDOCs(_ownerId, false);
            if (docEntityList == null || docEntityList.Count == 0)
                return null;
            List<string> macList = new List<string>();
            foreach (DOCEntity doc in docEntityList)
            {
                if (doc.Mac != null && doc.GenCardIdList != null && doc.GenCardIdList.Contains(cardId))
                    macList.Add(doc.Mac);
            }

            if (macList.Count > 0)
                return macList;
            return null;
        }

        public void UnbindAddress(LinkedList<string> locationIds)
        {
            if (locationIds == null || locationIds.Count == 0)
                return;
            // The cards found in these addresses are kept, but their locations are replaced with
            // an empty list (not null) and saved in one update.
            List<GenCardEntity> prevEntityList = _cardProxy.GetCardsInAddress(locationIds);
            if (prevEntityList != null)
            {
                foreach (GenCardEntity card in prevEntityList)
                {
                    card.LocationIds = new LinkedList<string>();
                }
                _cardProxy.UpdateCards(prevEntityList);
            }
        }

        /// <summary>
        /// Reads every DOC regardless of owner and queues an update task for each device whose DOC
        /// lists the card's Id. The task's owner id comes from the DOC, not from the card.
        /// </summary>
        public void UpdateCard2Egses(GenCardEntity card, string owner)
        {
            List<DOCEntity> docList = _docProxy.GetAllDOCs();
            if (docList == null || docList.Count == 0)
                return;
            foreach (DOCEntity doc in docList)
            {
                if (doc.GenCardIdList == null || doc.GenCardIdList.Count == 0)
                    continue;
                if (doc.GenCardIdList.Contains(card.Id.ToString()))
                {
                    UpdateCardToEgs updCard = new UpdateCardToEgs(doc.Mac);
                    updCard.Owner = owner;
                    updCard.OwnerId = doc.OwnerId;
                    updCard.Card = card;
                    updCard.SetKey(doc.Mac);
                    updCard.CardType = "CARD_GEN";
                    // Here the task properties are set before registration, and the task starts
                    // only when AddProcessTask accepts it.
                    if (AcsProcessTaskManager.GetInstance().AddProcessTask(updCard))
                    {
                        updCard.StartTask();
                    }
                }
            }
        }

        /// <summary>
        /// Sends one card to each online device at the card's locations. Offline devices are
        /// skipped and not queued for later.
        /// </summary>
        public void DispatchCard2Egses(GenCardEntity card, string owner)
        {
            if (card == null || card.LocationIds == null)
                return;
            List<DeviceEntity> deviceList = _addrDeviceProvider.GetEgsesByAddress(card.OwnerId, card.LocationIds);
            if (deviceList != null && deviceList.Count > 0)
            {
                List<string> cardIds = new List<string>() { card.Id.ToString() };
                foreach (DeviceEntity device in deviceList)
                {
                    if (!device.Online)
                        continue;
                    AssignCardsToEgses task = new AssignCardsToEgses(device.Mac, cardIds);
                    // Properties are set after registration is accepted but before StartTask, so
                    // the running task already has them.
                    if (AcsProcessTaskManager.GetInstance().AddProcessTask(task))
                    {
                        task.Owner = owner;
                        task.OwnerId = card.OwnerId;
                        task.CardType = "CARD_GEN";
                        task.StartTask();
                    }
                }
            }
        }

        /// <summary>
        /// Sends all cards in one task per online device. The devices are found from the first
        /// card's owner and locations only, so cards with other owners or locations still go to
        /// those same devices. The TaskStatusId of each started task is appended to taskStatusIds
        /// when that list is given.
        /// </summary>
        public void DispatchCards2Egses(List<GenCardEntity> cards, string owner, List<string> taskStatusIds = null)
        {
            if (cards == null || cards.Count == 0)
                return;
            List<string> cardIds = new List<string>();
            foreach (GenCardEntity card in cards)
            {
                cardIds.Add(card.Id.ToString());
            }
            List<DeviceEntity> deviceList = _addrDeviceProvider.GetEgsesByAddress(cards[0].OwnerId, cards[0].LocationIds);
            if (deviceList != null && deviceList.Count > 0)
            {
                foreach (DeviceEntity device in deviceList)
                {
                    if (!device.Online)
                        continue;
                    AssignCardsToEgses task = new AssignCardsToEgses(device.Mac, cardIds);
                    if (AcsProcessTaskManager.GetInstance().AddProcessTask(task))
                    {
                        task.Owner = owner;
                        task.OwnerId = cards[0].OwnerId;
                        task.CardType = "CARD_GEN";
                        task.StartTask();
                        if (taskStatusIds != null)
                            taskStatusIds.Add(task.TaskStatusId);
                    }
                }
            }
        }

        /// <summary>
        /// Loads every card of the owner and keeps each card whose locations
        /// AddressManage.AddressNest accepts against the address's locations. Returns null when the
        /// address is missing or the owner has no cards, and an empty list when no card matches.
        /// </summary>
        public List<GenCardEntity> GetGenCardsInAddress(string addrId)
        {
            AddressEntity addressEntity = _addrProxy.GetAddressById(addrId);
            if (addressEntity == null)
                return null;
            List<GenCardEntity> genCardList = _cardProxy.GetCards();
            if (genCardList == null || genCardList.Count == 0)
                return null;
            List<GenCardEntity> gencards = new List<GenCardEntity>();
            foreach (GenCardEntity gencard in genCardList)
            {
                if (_addrManage.AddressNest(gencard.LocationIds, addressEntity.LocationIds))
                {
                    gencards.Add(gencard);
                }
            }
            return gencards;

        }

        /// <summary>
        /// Keeps cards whose name, card id or creation time contains condition, ignoring case; for
        /// example, "lab" matches the name "LAB-1". Also returns null when the address holds no
        /// cards.
        /// </summary>
        public List<GenCardEntity> SearchGenCardsInAddress(string addrId, string condition)
        {
            if (addrId == null || addrId.Trim().Length == 0)
                return null;
            List<GenCardEntity> gencards= GetGenCardsInAddress(addrId);
            if (gencards != null && gencards.Count > 0)
            {
                return (from c in gencards where (c.Name != null && c.Name.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1) || (c.CardId != null && c.CardId.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1) || (c.CreateTime!=null && c.CreateTime.IndexOf(condition, StringComparison.OrdinalIgnoreCase)!=-1) select c).ToList();
            }
            return null;
        }

        /// <summary>
        /// Turns the card-to-device lookup into a device-to-cards map, so each device gets one
        /// removal call carrying all of its cards. For example, card A on m1 and m2 plus card B on
        /// m1 gives m1:[A,B] and m2:[A]. A card id repeated in cardIds is listed once per device.
        /// </summary>
        public void RemoveCardsFromEgs(string user, List<string> cardIds, List<string> taskStatusIds = null)
        {
            Dictionary<string, List<string>> macToCards = new Dictionary<string, List<string>>();
            foreach (string cardId in cardIds)
            {
                List<string> egsesByCard = GetMacsByKeepCard(cardId);
                if (egsesByCard != null)
                {
                    foreach (string mac in egsesByCard)
                    {
                        if (!macToCards.Keys.Contains(mac))
                            macToCards.Add(mac, new List<string>());
                        if (!macToCards[mac].Contains(cardId))
                            macToCards[mac].Add(cardId);
                    }
                }
            }

            CardUtil cardUtil = new CardUtil();
            foreach (KeyValuePair<string, List<string>> macAndCards in macToCards)
            {
                // Entries with a blank MAC or no cards are skipped.
                if (macAndCards.Key != null && macAndCards.Key.Trim().Length > 0 && macAndCards.Value != null && macAndCards.Value.Count > 0)
                {
                    cardUtil.RemoveCardFromEgs(user, _ownerId, macAndCards.Key, "CARD_GEN", macAndCards.Value, taskStatusIds);
                }
            }
        }

        /// <summary>
        /// The &amp;&amp; short-circuits. An unparsable start time stores no rule and never tries
        /// the delete rule. A valid start with an unparsable end leaves the add rule stored while
        /// the method returns false.
        /// </summary>
        public bool AddLimitationCard(List<string> cardIds, string startTime, string endTime, int timeOffset)
        {
            return (SetAddGenCardRule(cardIds, startTime, timeOffset) &&
                    SetDeleteGenCardRule(cardIds, endTime, timeOffset));
        }

        /// <summary>
        /// The card ids and the raw start text are serialized to JSON as a GenCardCondition. That
        /// JSON is wrapped in a RuleCondition naming GenCardAddAction and serialized again, so the
        /// rule condition holds the inner JSON as a string.
        /// </summary>
        private bool SetAddGenCardRule(List<string> cardIds, string addTime, int timeOffset)
        {
            DateTime startTime;
            if (cardIds == null || cardIds.Count == 0 || !DateTime.TryParse(addTime, out startTime))
                return false;
            GenCardCondition genCardCond = new GenCardCondition();
            genCardCond.StartTime = addTime;
            genCardCond.GenCardIdList = cardIds;
            RuleCondition ruleCond = new RuleCondition();
            ruleCond.ActionName = "GenCardAddAction";
            ruleCond.TargetCondition = new JavaScriptSerializer().Serialize(genCardCond);
            string jsonCond = new JavaScriptSerializer().Serialize(ruleCond);
            // The rule window runs from the parsed start time to three days after it.
            RuleEntity rule = CreateRule("CardAdd", TimeUtil.TimeFormat(startTime), TimeUtil.TimeFormat(startTime.AddDays(3)), jsonCond, timeOffset);
            new RuleProxy(_ownerId).AddRuleList(new List<RuleEntity> { rule });
            return true;
        }

        /// <summary>
        /// Builds the same two-level condition as SetAddGenCardRule, but names GenCardDeleteAction
        /// and windows the rule from the delete time.
        /// </summary>
        private bool SetDeleteGenCardRule(List<string> cardIds, string deleteTime, int timeOffset)
        {
            DateTime startTime;
            if (cardIds == null || cardIds.Count == 0 || !DateTime.TryParse(deleteTime, out startTime))
                return false;
            GenCardCondition genCardCond = new GenCardCondition();
            genCardCond.StartTime = deleteTime;
            genCardCond.GenCardIdList = cardIds;
            RuleCondition ruleCond = new RuleCondition();
            ruleCond.ActionName = "GenCardDeleteAction";
            ruleCond.TargetCondition = new JavaScriptSerializer().Serialize(genCardCond);
            string jsonCond = new JavaScriptSerializer().Serialize(ruleCond);
            RuleEntity rule = CreateRule("CardDelete", TimeUtil.TimeFormat(startTime), TimeUtil.TimeFormat(startTime.AddDays(3)), jsonCond, timeOffset);
            new RuleProxy(_ownerId).AddRuleList(new List<RuleEntity> { rule });
            return true;
        }

        /// <summary>
        /// A time of "0" is copied unchanged into its GMT field. Any other time is parsed back from
        /// its text and converted with timeOffset by TimeUtil.TimeZoneFormat, so it must be text
        /// that DateTime.Parse accepts.
        /// </summary>
        private RuleEntity CreateRule(string ruleType, string startTime, string endTime, string condition, int timeOffset)
        {
            RuleEntity rule = new RuleEntity();
            rule.RuleType = ruleType;
            rule.ExecMode = MiraLin.Entity.Rule.ExecuteMode.Settime;
            rule.StartTime = startTime;
            rule.StartTimeGMT = startTime == "0" ? "0" : TimeUtil.TimeZoneFormat(DateTime.Parse(startTime), timeOffset);
            rule.EndTime = endTime;
            rule.EndTimeGMT = endTime == "0" ? "0" : TimeUtil.TimeZoneFormat(DateTime.Parse(endTime), timeOffset);
            rule.Condition = condition;
            rule.OwnerId = _ownerId;
            rule.Finished = false;
            return rule;
        }

    }
}
