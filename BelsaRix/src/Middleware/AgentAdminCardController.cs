using System.Collections.Generic;
using BelsaRix.Modules.CardManagement;
using MiraLin.Entity.Card;

namespace BelsaRix.Middleware
{
    /// <summary>
    /// 服务代理商管理员卡控制器: the admin cards of the addresses granted to an agent.
    /// </summary>
    public class AgentAdminCardController : AgentBasicController<AdminCardEntity>
    {
        private AdminCardManage _adminCardManage = null;

        public AgentAdminCardController(string ownerId)
        {
            _adminCardManage = new AdminCardManage(ownerId);
        }

        /// <summary>
        /// One page of the agent's admin cards; null (total 0) when there are none.
        /// </summary>
        public List<AdminCardEntity> GetAdminCards(string userId, int page, string order, string orderType,
            out long total)
        {
            total = 0;
            List<AdminCardEntity> cards = FetchData(userId);
            if (cards != null && cards.Count > 0)
                return ProcessData(cards, page, order, orderType, out total);
            return null;
        }

        /// <summary>
        /// One page of the agent's admin cards whose name, card id or creation time contains
        /// search; null (total 0) when none matches.
        /// </summary>
        public List<AdminCardEntity> SearchAdminCards(string userId, int page, string search, string order,
            string orderType, out long total)
        {
            total = 0;
            List<AdminCardEntity> cards = FetchData(userId, search);
            if (cards != null && cards.Count > 0)
                return ProcessData(cards, page, order, orderType, out total);
            return null;
        }

        protected override List<AdminCardEntity> FetchData(string userId, string condition = null)
        {
            if (userId == null || userId.Trim().Length == 0)
                return null;
            List<string> addresses = GetLimitAgentAddresses(userId);
            if (addresses == null || addresses.Count == 0)
                return null;
            List<AdminCardEntity> cards = new List<AdminCardEntity>();
            foreach (string address in addresses)
            {
                List<AdminCardEntity> found = condition == null
                    ? _adminCardManage.GetAdminCardsInAddress(address)
                    : _adminCardManage.SearchAdminCardsInAddress(address, condition);
                if (found != null)
                    cards.AddRange(found);
            }
            return cards.Count > 0 ? cards : null;
        }
    }
}
