/*
 * Builds and starts a task that removes a set of card ids from one device, chosen by MAC.
 */
using BelsaRix.AcsServer.Task;
using BelsaRix.AcsServer.Task.Card;
using System.Collections.Generic;

namespace BelsaRix.Modules.CardManagement
{
    public class CardUtil
    {
        public void RemoveCardFromEgs(string user, string userId, string mac, string cardType, List<string> cardIdList, List<string> taskStatusIds = null)
        {
            RemoveCardFromEgs removeCard = new RemoveCardFromEgs(mac);
            removeCard.SetKey(mac);
            removeCard.Owner = user;
            removeCard.OwnerId = userId;
            removeCard.Mac = mac;
            removeCard.CardType = cardType;
            // Ids are added without the duplicate check that ResetRemoveCard applies;
            // RemoveCardsFromEgs passes each id once per MAC.
            foreach (var c in cardIdList)
            {
                removeCard.CardSet.Add(c, null);
            }

            if (AcsProcessTaskManager.GetInstance().AddProcessTask(removeCard))
            {
                removeCard.StartTask();
                // taskStatusIds, when given, collects the status id only of tasks the manager
                // accepted.
                if (taskStatusIds != null)
                    taskStatusIds.Add(removeCard.TaskStatusId);
            }
        }
    }
}
