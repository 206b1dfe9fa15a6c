/*
 * Handles data access for account records in one MongoDB collection through a single
 * MongoRepository created in the constructor. GetAccount, GetAccountById, GetAccountsByParentId
 * and SearchAccountsByParentId pass their results through Bind, which hands them to AccountUtils
 * for role info. All, GetAccountsByEmail and GetAgentAccounts return accounts without that step.
 * Username lookups match the whole name without regard to case, through an escaped and anchored
 * regex, while ChangePassword matches Username exactly. Paged reads use a page size of 100 with a
 * zero-based page index, and every list read returns null rather than an empty list when nothing
 * is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Text.RegularExpressions;
using MiraLin.Utils;
using System.Management;

namespace MiraLin.Entity.Account
{
    public class AccountProxy
    {
        /// <summary>
        /// Lazy builds the shared instance on the first read of Instance. The constructor is also
        /// public, so other code can still create separate proxies, each with its own repository.
        /// </summary>
        private static readonly Lazy<AccountProxy> lazy = new Lazy<AccountProxy>(() => new AccountProxy());

        public static AccountProxy Instance { get { return lazy.Value; } }

        private MongoRepository<AccountEntity> _repository = null;

        public AccountProxy()
        {
            // Every method in the class goes through this repository, which is bound to
            // AccountEntity.CollectionName.
            _repository = new MongoRepository<AccountEntity>(AccountEntity.CollectionName);
        }
        
        //添加用户
        public bool AddUser(AccountEntity account)
        {
            // Inserts only when no account has this Username, ignoring case; otherwise inserts nothing
            // and returns false.
            if (!UserExist(account.Username))
            {
                _repository.Insert(account);
                return true;
            }
            return false;
        }

        //通过字段获取账户信息
        public AccountEntity GetAccount(string username)
        {
            // "bob" becomes ^bob$ with IgnoreCase, so "Bob" matches but "bobby" does not.
            // Regex.Escape keeps characters such as "." literal, and a null username is treated
            // like an empty one.
            var ret = _repository.Find(Query<AccountEntity>.Matches(x => x.Username, new BsonRegularExpression(new Regex("^" + Regex.Escape(username ?? "") + "$", RegexOptions.IgnoreCase))));
            List<AccountEntity> l = GlobalUtils.CursorToList<AccountEntity>(ret);
            // When several documents match, only the first one returned is used, and its role info
            // is bound before it is returned.
            if(l != null && l.Count > 0)
            {
                AccountEntity acc = l[0];
                Bind(new List<AccountEntity>{acc});
                return acc;
            }
            return null;
        }

        // 删除用户信息
        public void DeleteAccounts(List<string> ids)
        {
            // new ObjectId(string) throws on text that is not a valid ObjectId, so one bad id
            // stops the whole delete before anything is removed.
            List<ObjectId> idss = new List<ObjectId>();
            foreach (var id in ids)
            {
                idss.Add(new ObjectId(id));
            }
            var queryIn = Query<AccountEntity>.In(x => x.Id, idss);
            // All matching documents are removed in a single call; ids that match nothing are
            // simply ignored.
            _repository.Collection.Remove(queryIn);
        }

        //通过id获取用户
        public AccountEntity GetAccountById(string id)
        {
            // A null or blank id returns null before parsing, but a non-blank malformed id still
            // throws at the ObjectId constructor below.
            if (id == null || id.Trim().Length == 0)
                return null;

            var ret = _repository.Find(Query<AccountEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (ret != null && ret.Count() > 0)
            {
                List<AccountEntity> acc = ret.ToList();
                AccountEntity accountEntity = acc[0];
                Bind(new List<AccountEntity> { accountEntity });
                return accountEntity;
            }
            return null;
        }

        // Get all accounts
        public List<AccountEntity> All()
        {
            // Reads the whole collection with no paging, sorting or role binding.
            var ret = _repository.Collection.FindAll();
            if (ret != null && ret.Count() > 0)
            {
                var retList = ret.ToList();
                return retList;
            }
            return null;
        }

        // Get accounts by parentId
        public List<AccountEntity> GetAccountsByParentId(string parentId, int page, string order, string orderType)
        {
            // page is zero-based, so page 2 skips 200 and returns items 201 to 300 of the sorted
            // results.
            int skip = page * 100;

            // By default the newest CreateTime comes first. A non-blank order field replaces this
            // sort.
            var sortBy = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                // Only the exact string "desc" gives a descending sort. Null, "DESC" or any other
                // value sorts ascending.
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            var ret = _repository.Find(Query.EQ("ParentId", parentId))
                                 .SetSortOrder(sortBy)
                                 .SetLimit(100)
                                 .SetSkip(skip);

            // MongoCursor.Count() counts every match and ignores skip and limit. A page past the
            // end therefore yields an empty list, not null, and Bind returns early on it.
            if (ret != null && ret.Count() > 0)
            {
                var retList = ret.ToList();
                Bind(retList);
                return retList;
            }
            
            return null;
        }

        /// <summary>
        /// Gives the total for the same filter that SearchAccountsByParentId uses, with no paging.
        /// A null condition counts every account under parentId instead.
        /// </summary>
        public long CountAccountsByParentId(string parentId, string condition)
        {
            MongoCursor<AccountEntity> h = null;
            if (condition == null)
                h = _repository.Find(Query.EQ("ParentId", parentId));
            else
            {
                // The escaped text is matched as a literal substring, unanchored and with the "i"
                // option. For example, "ann" matches "Joanne", and "a.b" matches only a literal
                // "a.b".
                string pattern = Regex.Escape(condition);
                // A document counts when it has this ParentId and any one of the five fields
                // contains the text.
                h = _repository.Find(Query.And(Query.EQ("ParentId", parentId),
                                                                       Query.Or(
                                                                        Query<AccountEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                                                                        Query<AccountEntity>.Matches(x => x.Username, new BsonRegularExpression(pattern, "i")),
                                                                        Query<AccountEntity>.Matches(x => x.Email, new BsonRegularExpression(pattern, "i")),
                                                                        Query<AccountEntity>.Matches(x => x.Address, new BsonRegularExpression(pattern, "i")),
                                                                        Query<AccountEntity>.Matches(x => x.TelePhone, new BsonRegularExpression(pattern, "i"))
                                                                    )
                                                             )
                                        );
            }

            if (h != null)
                return h.Count();
            return 0;
        }

        // Get accounts by parentId
        public List<AccountEntity> SearchAccountsByParentId(string parentId, int page, string condition, string order, string orderType)
        {
            // Uses the same paging and sort rules as GetAccountsByParentId.
            int skip = page * 100;
            var sortBy = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }
            // This method has no null branch, so condition must be non-null: Regex.Escape throws
            // ArgumentNullException on null.
            string pattern = Regex.Escape(condition);
            var ret = _repository.Find(   Query.And(Query.EQ("ParentId", parentId),
                                                            Query.Or(
                                                               Query<AccountEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                                                            Query<AccountEntity>.Matches(x => x.Username, new BsonRegularExpression(pattern, "i")),
                                                                Query<AccountEntity>.Matches(x => x.Email, new BsonRegularExpression(pattern, "i")),
                                                                Query<AccountEntity>.Matches(x => x.Address, new BsonRegularExpression(pattern, "i")),
                                                                Query<AccountEntity>.Matches(x => x.TelePhone, new BsonRegularExpression(pattern, "i"))
                                                            )
                                                     )
                                       )
                                       .SetSortOrder(sortBy)
                                       .SetLimit(100)
                                       .SetSkip(skip);
            // As in GetAccountsByParentId, Count() ignores skip and limit, so a page past the end
            // returns an empty list.
            if (ret != null && ret.Count() > 0)
            {
                List<AccountEntity> retList = ret.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        //更改密码
        public void ChangePassword(string username, string password)
        {
            // This matches Username exactly and with case, unlike GetAccount. It stores the given
            // value as it is, and with no update flags the driver changes at most one document.
            _repository.Update(Query.EQ("Username",username),Update.Set("Password",password));
        }

        //更新用户信息
        public void UpdateAccount(AccountEntity account)
        {
            // Save writes the whole entity and replaces the stored document that has the same Id.
            _repository.Save(account);
        }

        //检查用户名是否存在
        public bool UserExist(string username)
        {
            // Uses the same anchored, case-insensitive pattern as GetAccount, so AddUser refuses
            // names that differ only in case.
            return UserExist(Query<AccountEntity>.Matches(x => x.Username, new BsonRegularExpression(new Regex("^" + Regex.Escape(username ?? "") + "$", RegexOptions.IgnoreCase))));
        }

        /// <summary>
        /// Shared existence check that returns true when the query matches at least one document.
        /// </summary>
        private bool UserExist(IMongoQuery query)
        {
            var ret = _repository.Find(query);
            if (ret != null && ret.Count() > 0)
                return true;
            return false;
        }

        //检查管理员账户是否存在
        public bool AdministratorExist()
        {
            return UserExist(Query.EQ("Priority", AccountPriority.Administrator));
        }

        public List<AccountEntity> GetAccountsByEmail(string email)
        {
            if (email == null || email.Trim().Length == 0)
                return null;

            // Matches the email exactly and with case. Results are unpaged and have no role info
            // bound.
            var ret = _repository.Find(Query.EQ("Email", email));
            if (ret != null && ret.Count() > 0)
            {
                return ret.ToList();
            }
            return null;
        }

        public List<AccountEntity> GetAgentAccounts(int page, string parentId)
        {
            if (parentId == null || parentId.Trim().Length == 0)
                return null;

            int skip = page * 100;
            // Returns agents under this parent 100 at a time. No sort is set, so the order is
            // whatever the server returns.
            var ret = _repository.Find(Query.And(Query.EQ("ParentId", parentId), Query.EQ("IsAgent", true))).SetSkip(skip).SetLimit(100);
            if (ret != null && ret.Count() > 0)
            {
                List<AccountEntity> accList = ret.ToList();
                if (accList != null && accList.Count > 0)
                {
                    return accList;
                }
            }
            return null;
        }

        /// <summary>
        /// A null or empty list is skipped. Otherwise a new AccountUtils is created for each call
        /// and passed the same list that the caller then returns.
        /// </summary>
        private void Bind(List<AccountEntity> accList)
        {
            if (accList == null || accList.Count == 0)
                return;

            AccountUtils accountUtils = new AccountUtils();
            accountUtils.BindAccountRoleInfo(accList);
        }
    }
}
