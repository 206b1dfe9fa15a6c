/*
 * Gathers the access cards that belong to an agent's limited addresses and passes them, with the
 * page and sort settings, to the inherited ProcessData. GetGenCards and SearchGenCards both call
 * FetchData. FetchData loops over the addresses from GetLimitAgentAddresses and asks the
 * GenCardManage for each address's cards, either all of them or only those matching a search
 * condition. When nothing is found, both public methods return null and leave total at 0.
 */
using BelsaRix.Modules.CardManagement;
using MiraLin.Entity.Card;
using System;
using System.Collections.Generic;

namespace BelsaRix.Middleware
{
    /// <summary>
    /// 服务代理商门禁卡控制器
    /// </summary>
    public class AgentGenCardController : AgentBasicController<GenCardEntity>
    {
        /// <summary>
        /// 门禁卡管理器
        /// </summary>
        private GenCardManage _genCardManage = null;

        /// <summary>
        /// The manager is built once from the owner id and reused for every per-address lookup in
        /// FetchData.
        /// </summary>
        public AgentGenCardController(string ownerId)
        {
            _genCardManage = new GenCardManage(ownerId);
        }

        /// <summary>
        /// 获取服务代理商拥有的门禁卡
        /// </summary>
        /// <param name="userId">服务代理商Id</param>
        /// <param name="page">当前页码</param>
        /// <param name="order">排序列</param>
        /// <param name="orderType">排序类型</param>
        /// <param name="total">返回记录总数</param>
        /// <returns>门禁卡列表</returns>
        public List<GenCardEntity> GetGenCards(string userId, int page, string order, string orderType,
            out long total)
        {
            // Assigned first because an out parameter must be set on every path, so the null
            // return reports a total of 0.
            total = 0;

            List<GenCardEntity> existGenCards = FetchData(userId);
            if (existGenCards != null && existGenCards.Count > 0)
            {
                return ProcessData(existGenCards, page, order, orderType,
                    out total);
            }
            else
                return null;
        }

        /// <summary>
        /// 条件获取服务代理商拥有的门禁卡
        /// </summary>
        /// <param name="userId">服务代理商Id</param>
        /// <param name="page">当前页码</param>
        /// <param name="search">搜索条件</param>
        /// <param name="order">排序列</param>
        /// <param name="orderType">排序类型</param>
        /// <param name="total">返回记录总数</param>
        /// <returns>门禁卡列表</returns>
        public List<GenCardEntity> SearchGenCards(string userId, int page, string search, string order,
            string orderType, out long total)
        {
            total = 0;

            List<GenCardEntity> existGenCards = FetchData(userId, search);
            if (existGenCards != null && existGenCards.Count > 0)
            {
                return ProcessData(existGenCards, page, order, orderType,
                    out total);
            }
            else
                return null;
        }

        /// <summary>
        /// 获取门禁卡数据列表
        /// </summary>
        /// <param name="userId">服务代理商Id</param>
        /// <param name="condition">搜索条件</param>
        /// <returns>门禁卡列表</returns>
        protected override List<GenCardEntity> FetchData(string userId, string condition = null)
        {
            // A null, empty or whitespace-only user id returns null before any address lookup is
            // made.
            if (userId == null || userId.Trim().Length == 0) return null;

            List<string> limitAgentAddress = GetLimitAgentAddresses(userId);
            if (limitAgentAddress != null && limitAgentAddress.Count > 0)
            {
                List<GenCardEntity> genCards = new List<GenCardEntity>();
                List<GenCardEntity> agentGenCards = null;

                // Only a null condition means fetch everything; an empty or blank search string
                // still goes through SearchGenCardsInAddress.
                bool isAllCardsFetch = (condition == null);

                foreach (string address in limitAgentAddress)
                {
                    if (isAllCardsFetch)
                    {
                        agentGenCards = _genCardManage.GetGenCardsInAddress(address);
                    }
                    else
                    {
                        agentGenCards = _genCardManage.SearchGenCardsInAddress(address, condition);
                    }

                    // A null result for one address is skipped, so the other addresses still
                    // contribute; for example, addresses A and B, where A yields 3 cards and B
                    // yields null, give a list of 3.
                    if (agentGenCards != null)
                        genCards.AddRange(agentGenCards);
                }

                // An empty merged list is turned into null, so "no cards" and "no addresses" look
                // the same to the callers.
                if (genCards.Count > 0)
                {
                    return genCards;
                }
            }
            return null;
        }
    }
}
