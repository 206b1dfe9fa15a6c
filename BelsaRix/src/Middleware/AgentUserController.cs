/*
 * Gathers the family accounts under an agent's limited addresses and hands them to the inherited
 * ProcessData for the page and sort settings. GetUsers lists every account and SearchUsers filters
 * by a search string, and both go through FetchData. FetchData queries the UserManage once per
 * address from GetLimitAgentAddresses and merges the results. A missing user id, no addresses or
 * no matching accounts all end as a null list with total 0.
 */
using System;
using System.Collections.Generic;
using System.Web;
using BelsaRix.Modules.UserManagement;
using MiraLin.Entity.User;

namespace BelsaRix.Middleware
{
    /// <summary>
    /// 服务代理商家庭账户控制器
    /// </summary>
    public class AgentUserController : AgentBasicController<UserEntity>
    {
        /// <summary>
        /// 账户管理控制器
        /// </summary>
        private UserManage _userManage = null;

        /// <summary>
        /// UserManage is bound to the owner id here, and every address query in FetchData goes
        /// through this one instance.
        /// </summary>
        public AgentUserController(string ownerId)
        {
            _userManage = new UserManage(ownerId);
        }

        /// <summary>
        /// 获取服务代理商的家庭账户列表
        /// </summary>
        /// <param name="userId">服务代理商Id</param>
        /// <param name="page">当前页码</param>
        /// <param name="order">排序列名</param>
        /// <param name="orderType">排序类型</param>
        /// <param name="total">返回总记录数</param>
        /// <returns>家庭用户列表</returns>
        public List<UserEntity> GetUsers(string userId, int page, string order, string orderType,
            out long total)
        {
            // Set before the lookup so the out value is 0 whenever null is returned.
            total = 0;

            List<UserEntity> existUsers = FetchData(userId);
            if (existUsers != null && existUsers.Count > 0)
            {
                return ProcessData(existUsers, page, order, orderType, out total);
            }
            else
                return null;
        }

        /// <summary>
        /// 搜索符合条件的服务代理商的家庭账户列表
        /// </summary>
        /// <param name="userId">服务代理商Id</param>
        /// <param name="page">当前页码</param>
        /// <param name="search">搜索条件</param>
        /// <param name="order">排序列名</param>
        /// <param name="orderType">排序类型</param>
        /// <param name="total">返回总记录数</param>
        /// <returns>家庭账户列表</returns>
        public List<UserEntity> SearchUsers(string userId, int page, string search, string order,
            string orderType, out long total)
        {
            total = 0;

            // Passing search makes FetchData use SearchUsersInAddress, even if search is an empty
            // string, because only null selects the unfiltered path.
            List<UserEntity> existUsers = FetchData(userId, search);
            if (existUsers != null && existUsers.Count > 0)
            {
                return ProcessData(existUsers, page, order, orderType, out total);
            }
            else
                return null;
        }


        /// <summary>
        /// 获取服务代理商的家庭账户列表
        /// </summary>
        /// <param name="userId">服务代理商Id</param>
        /// <param name="condition">搜索条件</param>
        /// <returns>家庭账户列表</returns>
        protected override List<UserEntity> FetchData(string userId, string condition = null)
        {
            // A null or blank user id ends the lookup with null, which the callers treat as no
            // accounts.
            if (userId == null || userId.Trim().Length == 0) return null;

            List<string> limitAgentAddress = GetLimitAgentAddresses(userId);
            if (limitAgentAddress != null && limitAgentAddress.Count > 0)
            {
                List<UserEntity> users = new List<UserEntity>();
                List<UserEntity> agentUsers = null;

                // The mode is decided once, so every address in the loop is queried the same way.
                bool isAllUsersFetch = (condition == null);

                foreach (string address in limitAgentAddress)
                {
                    if (isAllUsersFetch)
                    {
                        agentUsers = _userManage.GetUsersInAddress(address);
                    }
                    else
                    {
                        agentUsers = _userManage.SearchUsersInAddress(address, condition);
                    }

                    // Addresses that return null add nothing, while the accounts from the other
                    // addresses are still appended in address order.
                    if (agentUsers != null)
                        users.AddRange(agentUsers);
                }


                // A merged list with no entries becomes null, matching the no-address case.
                if (users.Count > 0)
                {
                    return users ;
                }
            }

            return null;
        }

    }
}
