/*
 * Manages stored admin cards and their presence on devices. Pushing cards starts from a location
 * path: the matching address or, failing that, the nearest ancestor address gives the device list,
 * and an assign task is queued with the shared AcsProcessTaskManager for each eligible online
 * device. Removal works the other way, reading the DOC records that list which admin card ids each
 * device holds and grouping card ids by device MAC. The remaining methods list or search cards
 * whose location falls under an address, or clear the locations of cards in given addresses.
 */
using BelsaRix.AcsServer.Task.Card;
using BelsaRix.Modules.Common;
using BelsaRix.Modules.Map;
using BelsaRix.Modules.UserManagement;
using BelsaRix.Modules.ModelManagement;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using BelsaRix.Utils;
using BelsaRix.AcsServer.Task;

namespace BelsaRix.Modules.CardManagement
{
    /// <summary>
    /// AdminCardManage
    /// </summary>
    public class AdminCardManage
    {
        #region Field
        private string _ownerId = null;
        private AdminCardProxy _cardProxy = null;//卡片记录
        private AddressDeviceProvider _addrDeviceProvider = null;//提供地址中机器信息
        private DOCProxy _docProxy = null; // 设备访问卡
        private AddressManage _addrManage = null;
        private AddressProxy _addrProxy = null;//提供地址信息
        #endregion

        public AdminCardManage(string ownerId)
        {
            _ownerId = ownerId;
            _cardProxy = new AdminCardProxy(ownerId);
            _addrDeviceProvider = new AddressDeviceProvider(ownerId);
            _docProxy = new DOCProxy();
            _addrManage = new AddressManage(ownerId);
            _addrProxy = new AddressProxy(ownerId);
        }

        /// <summary>
        /// Returns the MACs of devices whose DOC record lists this card id, or null rather than an
        /// empty list when there are none.
        /// </summary>
        public List<string> GetMacsByKeepCard(string cardId)
        {
            var docList = _docProxy.GetDOCs(_ownerId, false);
            if (docList == null || docList.Count == 0)
                return null;

            var macList = new List<string>();
            foreach (var d in docList)
            {
                if (d.Mac == null || d.AdminCardIdList == null)
                    continue;
                if (d.AdminCardIdList.Contains(cardId))
                    macList.Add(d.Mac);
            }

            if (macList.Count > 0)
                return macList;
            else
                return null;
        }

        /// <summary>
        /// Cards in the given addresses get an empty location path, then all of them are saved with
        /// one UpdateCards call.
        /// </summary>
        public void UnbindAddress(LinkedList<string> locationIds)
        {
            if (locationIds == null || locationIds.Count == 0)
                return;

            List<AdminCardEntity> cardList = _cardProxy.GetCardsInAddress(locationIds);
            if (cardList != null)
            {
                foreach (var card in cardList)
                {
                    card.LocationIds = new LinkedList<string>();
                }

                _cardProxy.UpdateCards(cardList);
            }
        }
        
        /// <summary>
        /// Matches devices by the card's stored Id, not its CardId, and queues one update task per
        /// device that holds it; the task owner is the User value from the session of the given
        /// request.
        /// </summary>
        public void UpdateCard2Egses(AdminCardEntity card, HttpRequestBase request)
        {
            List<DOCEntity> docList = _docProxy.GetDOCs(card.OwnerId, true);
            if (docList == null || docList.Count == 0)
                return;

            foreach (var doc in docList)
            {
                if (doc.AdminCardIdList == null || doc.AdminCardIdList.Count == 0)
                    continue;
                if (doc.AdminCardIdList.Contains(card.Id.ToString()))
                {
                    UpdateCardToEgs updateCard = new UpdateCardToEgs(doc.Mac);
                    updateCard.Owner = (string)request.RequestContext.HttpContext.Session["User"];
                    updateCard.OwnerId = doc.OwnerId;
                    updateCard.Card = card;
                    updateCard.CardType = "CARD_ADMIN";
                    updateCard.SetKey(doc.Mac);
                    // Only a task the manager accepts is started; otherwise nothing is sent to
                    // that device.
                    if(AcsProcessTaskManager.GetInstance().AddProcessTask(updateCard))
                    {
                        updateCard.StartTask();
                    }
                }
            }
        }

        /// <summary>
        /// Sends one admin card to the devices of its address, skipping offline devices, devices in
        /// the user's owned list or with a blank MAC, and models without door-open support.
        /// </summary>
        public void DispatchCard2Egses(AdminCardEntity card, string owner)
        {
            if (card == null || card.LocationIds == null)
                return;

            //根据地址查询机器否正常，并获得所有机器，然后发送

            AddressProxy addressProxy = new AddressProxy(this._ownerId);
            var address = addressProxy.GetAddressByLocationIds(card.LocationIds);
            if (address == null)
            {
                // No exact address: drop the last location id and retry, moving toward the root.
                // For path [A, B, C] the lookups are [A, B, C], then [A, B], then [A]; the loop
                // runs Count - 1 times so an empty path is never tried.
                var lastTokens = new string[card.LocationIds.Count];
                card.LocationIds.CopyTo(lastTokens, 0);
                var lastLocationIds = new LinkedList<string>(lastTokens);
                lastLocationIds.RemoveLast();

                for (int i = 0; i < card.LocationIds.Count - 1;i++ )
                {
                    address = addressProxy.GetAddressByLocationIds(lastLocationIds);
                    if (address != null)
                        break;

                    lastLocationIds.RemoveLast();
                }
            }

            if (address == null)
                return;

            List<DeviceEntity> deviceList = this._addrDeviceProvider.GetDeviceInAddress(address.Id.ToString());
            if (deviceList == null || deviceList.Count == 0)
                return;

            ModelProvider modelProvider = new ModelProvider();
            UserManage userManage = new UserManage(this._ownerId);
            List<string> ownedMacList = userManage.GetOwnedEgses();
            List<string> cardIdList = new List<string>() { card.Id.ToString() };

            foreach (var device in deviceList)
            {
                if (!device.Online || DeviceIsOwned(device.Mac, ownedMacList))
                    continue;

                var modelInfo = modelProvider.GetModelInfoByName(device.Model);
                if (modelInfo != null && modelInfo.SupportDoorOpen)
                {
                    AssignCardsToEgses assignCards = new AssignCardsToEgses(device.Mac, cardIdList);
                    // Owner, OwnerId and CardType are set only after the manager accepts the task
                    // and before it starts.
                    if (AcsProcessTaskManager.GetInstance().AddProcessTask(assignCards))
                    {
                        assignCards.Owner = owner;
                        assignCards.OwnerId = card.OwnerId;
                        assignCards.CardType = "CARD_ADMIN";
                        assignCards.StartTask();
                    }
                }
            }
        }

        /// <summary>
        /// The device list comes from the first card's owner and location path, so every card in
        /// the batch should share them, as the cards of one import do; each online device then gets
        /// one task carrying all the card ids. No model or ownership filter applies here, unlike
        /// DispatchCard2Egses.
        /// </summary>
        public void DispatchCards2Egses(List<AdminCardEntity> cards, string owner)
        {
            if (cards == null || cards.Count == 0)
                return;

            var cardIdList = new List<string>();
            foreach (var c in cards)
            {
                cardIdList.Add(c.Id.ToString());
            }

            //推卡到机器
            var egList = this._addrDeviceProvider.GetEgsesByAddress(cards[0].OwnerId, cards[0].LocationIds);
            if (egList != null && egList.Count > 0)
            {
                foreach (var device in egList)
                {
                    if (!device.Online)
                        continue;

                    AssignCardsToEgses assignCards = new AssignCardsToEgses(device.Mac, cardIdList);
                    if(AcsProcessTaskManager.GetInstance().AddProcessTask(assignCards))
                    {
                        assignCards.Owner = owner;
                        assignCards.OwnerId = cards[0].OwnerId;
                        assignCards.CardType = "CARD_ADMIN";
                        assignCards.StartTask();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the address or the stored cards are missing, and an empty list when no
        /// card's location path passes AddressNest against the address's path.
        /// </summary>
        public List<AdminCardEntity> GetAdminCardsInAddress(string addrId)
        {
            var addr = this._addrProxy.GetAddressById(addrId);
            if (addr == null)
                return null;

            var cardList = _cardProxy.GetCards();
            if (cardList == null || cardList.Count == 0)
                return null;

            var currList = new List<AdminCardEntity>();
            foreach (var c in cardList)
            {
                if(this._addrManage.AddressNest(c.LocationIds, addr.LocationIds))
                {
                    currList.Add(c);
                }
            }

            return currList;
        }

        public List<AdminCardEntity> SearchAdminCardsInAddress(string addrId, string condition)
        {
            if (addrId == null || addrId.Trim().Length == 0)
                return null;

            var cardList = this.GetAdminCardsInAddress(addrId);
            if (cardList != null && cardList.Count > 0)
            {
                // Case-insensitive substring match on Name, CardId or CreateTime; for example the
                // condition "smi" matches a Name of "Smith".
                return cardList.Where(c => (c.Name != null && c.Name.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1) || (c.CardId != null && c.CardId.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1) || (c.CreateTime != null && c.CreateTime.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)).ToList();
            }
            else
                return null;
        }

        /// <summary>
        /// Groups card ids by device MAC so each device gets one removal task. If card 1 sits on M1
        /// and M2 and card 2 on M1, the result is M1: [1, 2] and M2: [1]. Each card id rereads the
        /// DOC list through GetMacsByKeepCard.
        /// </summary>
        public void RemoveCardsFromEgs(string user, List<string> cardIds)
        {
            var macCardIdDict = new Dictionary<string, List<string>>();

            foreach (var cardId in cardIds)
            {
                var macList = this.GetMacsByKeepCard(cardId);
                if (macList != null)
                {
                    foreach (var mac in macList)
                    {
                        if (!macCardIdDict.Keys.Contains(mac))
                            macCardIdDict.Add(mac, new List<string>());

                        if (!macCardIdDict[mac].Contains(cardId))
                            macCardIdDict[mac].Add(cardId);
                    }
                }
            }

            CardUtil cardUtil = new CardUtil();
            foreach (var dict in macCardIdDict)
            {
                if (dict.Key == null || dict.Key.Trim().Length == 0)
                    continue;
                if (dict.Value == null || dict.Value.Count == 0)
                    continue;

                cardUtil.RemoveCardFromEgs(user, this._ownerId, dict.Key, "CARD_ADMIN", dict.Value);
            }
        }

        private bool DeviceIsOwned(string mac, List<string> ownedMacList)
        {
            // A blank MAC counts as owned, so DispatchCard2Egses skips that device; with no owned
            // list, no device is owned.
            if (mac == null || mac.Trim().Length == 0)
                return true;
            if (ownedMacList == null || ownedMacList.Count == 0)
                return false;

            return ownedMacList.Contains(mac);
        }
    }
}
