/*
 * Replays a stored pending card task for one device. PendingTaskCheck reads the pending record for
 * a MAC, rebuilds an update, remove or assign task from it according to Method, hands that task to
 * the shared AcsProcessTaskManager and then deletes the record. Each rebuilt task carries the
 * record's Id as PendingTaskId.
 */
using BelsaRix.AcsServer.Task;
using BelsaRix.AcsServer.Task.Card;
using MiraLin.Entity.Card;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaRix.Modules.CardManagement
{
    public class CardPendingTaskHandler
    {
        public static void PendingTaskCheck(string mac)
        {
            var cardPendingTaskProxy = new CardPendingTaskProxy();
            var cardPendingTask = cardPendingTaskProxy.GetCardPendingTaskByMac(mac);
            if (cardPendingTask == null)
                return;

            // A record without card ids is deleted without replay, even for a removal, which reads
            // CardNumList instead.
            if(cardPendingTask.CardIdList == null)
            {
                cardPendingTaskProxy.DeleteCardPendingTasks(new List<string>() { cardPendingTask.Id.ToString() });
            }
            else
            {
                switch (cardPendingTask.Method)
                {
                    case "UpdateCardToEgs":
                        ResetUpdateCard(cardPendingTask);
                        break;
                    case "RemoveCardFromEgs":
                        ResetRemoveCard(cardPendingTask);
                        break;
                    case "AssignCardsToEgses":
                        ResetAssignCard(cardPendingTask);
                        break;
                    default:
                        break;
                }
                // The record is deleted whatever Method held and whether or not the manager
                // accepted the rebuilt task.
                cardPendingTaskProxy.DeleteCardPendingTasks(new List<string>() { cardPendingTask.Id.ToString() });
            }
        }

        /// <summary>
        /// Uses the first id in CardIdList that resolves to a stored card of the record's type;
        /// with ids [x, y] and x gone, y is sent. A CardType other than CARD_ADMIN or CARD_GEN
        /// leaves card null and nothing is queued.
        /// </summary>
        public static void ResetUpdateCard(CardPendingTaskEntity cardPendingTask)
        {
            object card = null;
            if (cardPendingTask.CardType == "CARD_ADMIN")
            {
                var cardProxy = new AdminCardProxy(cardPendingTask.OwnerId);
                //可能有多张卡，其实最多应该只有一张，当前下发编辑命令，没必要将最近生命周期一起下发，没有保证原子性
                foreach (var cardId in cardPendingTask.CardIdList)
                {
                    card = cardProxy.GetCardById(cardId);
                    if (card != null)
                        break;
                }
            }
            else if (cardPendingTask.CardType == "CARD_GEN")
            {
                var cardProxy = new GenCardProxy(cardPendingTask.OwnerId);
                //可能有多张卡，其实最多应该只有一张，当前下发编辑命令，没必要将最近生命周期一起下发，没有保证原子性
                foreach (var cardId in cardPendingTask.CardIdList)
                {
                    card = cardProxy.GetCardById(cardId);
                    if (card != null)
                        break;
                }
            }

            if (card == null)
                return;

            UpdateCardToEgs updateCard = new UpdateCardToEgs(cardPendingTask.Mac);
            updateCard.Owner = cardPendingTask.Owner;
            updateCard.OwnerId = cardPendingTask.OwnerId;
            updateCard.Card = card;
            updateCard.CardType = cardPendingTask.CardType;
            updateCard.PendingTaskId = cardPendingTask.Id.ToString();
            updateCard.SetKey(cardPendingTask.Mac);
            if (AcsProcessTaskManager.GetInstance().AddProcessTask(updateCard))
            {
                updateCard.StartTask();
            }
        }

        /// <summary>
        /// The removal set is built from CardNumList, not CardIdList, and numbers already in
        /// CardSet are skipped, so a list [5, 5, 7] yields two entries.
        /// </summary>
        public static void ResetRemoveCard(CardPendingTaskEntity cardPendingTask)
        {
            RemoveCardFromEgs removeCard = new RemoveCardFromEgs(cardPendingTask.Mac);
            removeCard.SetKey(cardPendingTask.Mac);
            removeCard.Owner = cardPendingTask.Owner;
            removeCard.OwnerId = cardPendingTask.OwnerId;
            removeCard.Mac = cardPendingTask.Mac;
            removeCard.PendingTaskId = cardPendingTask.Id.ToString();
            removeCard.CardType = cardPendingTask.CardType;
            foreach (var c in cardPendingTask.CardNumList)
            {
                if (removeCard.CardSet.Keys.Contains(c))
                    continue;

                removeCard.CardSet.Add(c, null);
            }

            if (AcsProcessTaskManager.GetInstance().AddProcessTask(removeCard))
            {
                removeCard.StartTask();
            }
        }

        public static void ResetAssignCard(CardPendingTaskEntity cardPendingTask)
        {
            AssignCardsToEgses assignCards = new AssignCardsToEgses(cardPendingTask.Mac, cardPendingTask.CardIdList);
            // Owner, OwnerId, CardType and PendingTaskId are set only once the manager accepts the
            // task, before it starts.
            if (AcsProcessTaskManager.GetInstance().AddProcessTask(assignCards))
            {
                assignCards.Owner = cardPendingTask.Owner;
                assignCards.OwnerId = cardPendingTask.OwnerId;
                assignCards.CardType = cardPendingTask.CardType;
                assignCards.PendingTaskId = cardPendingTask.Id.ToString();
                assignCards.StartTask();
            }
        }
    }
}
