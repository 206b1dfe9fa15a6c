/*
 * Reads and writes PermissionEntity documents in the "permission" collection through one
 * MongoRepository created per proxy. Each read method hands the documents it found to Bind before
 * returning them, which passes them to AccountUtils.BindPermissionAccountInfo; insert, update and
 * delete skip Bind. Single lookups return the first match, and lists come back as null rather than
 * empty when the cursor's count is zero. The paged list and search share a page size of 100 and
 * the same sort rules. CountPermissionByOwnerId applies the search's owner-and-text filter, so its
 * total fits the search pages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MiraLin.Utils;

namespace MiraLin.Entity.Account
{
    /// <summary>
    /// 权限管理类
    /// </summary>
    public class PermissionProxy
    {
        /// <summary>
        /// mongo数据库操作
        /// </summary>
        private MongoRepository<PermissionEntity> _repository = null;

        /// <summary>
        /// 构造
        /// </summary>
        public PermissionProxy()
        {
            // One repository bound to the permission collection serves every method of this
            // instance.
            _repository = new MongoRepository<PermissionEntity>(PermissionEntity.CollectionName);
        }
        #region Permission
        #region Add

        /// <summary>
        /// 添加权限
        /// </summary>
        /// <param name="permission">PermissionEntity对象</param>
        public void AddPermission(PermissionEntity permission)
        {
            _repository.Insert(permission);
        }
        #endregion
        #region Delete

        /// <summary>
        /// 通过id删除权限
        /// </summary>
        /// <param name="ids"></param>
        public void DeletePermissions(List<string> ids)
        {
            // All ids are converted before the single Remove, so a string that is not a valid
            // ObjectId throws here and nothing is deleted; an empty list builds an empty $in that
            // matches no document.
            List<ObjectId> oids = new List<ObjectId>();
            foreach(string id in ids)
            {
                oids.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<PermissionEntity>.In(x => x.Id, oids);

            _repository.Collection.Remove(query);
        }
        #endregion
        #region Get

        /// <summary>
        /// 通过id获取对象
        /// </summary>
        /// <param name="id">id</param>
        /// <returns>PermissionEntity对象</returns>
        public PermissionEntity GetPermissionById(string id)
        {
            // Id is compared as an ObjectId, so id must be a valid ObjectId string or the
            // constructor throws before any query runs.
            MongoCursor<PermissionEntity> cursor = _repository.Find(Query<PermissionEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (cursor != null && cursor.Count() > 0)
            {
                List<PermissionEntity> list = cursor.ToList();
                PermissionEntity result = list[0];
                // Bind takes a list, so the single result is wrapped in a one-item list.
                Bind(new List<PermissionEntity>() { result });
                return result;
            }
            return null;
        }

        /// <summary>
        /// 通过拥有人id获取对象
        /// </summary>
        /// <param name="ownerId">拥有人id</param>
        /// <returns>PermissionEntity列表</returns>
        public List<PermissionEntity> GetPermissionByOwnerId(string ownerId)
        {
            // Filters on the stored OwnerId field by name with no paging, so every permission of
            // the owner is loaded at once.
            MongoCursor<PermissionEntity> cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            if (cursor != null && cursor.Count() > 0)
            {
                List<PermissionEntity> result = cursor.ToList();
                Bind(result);
                return result;
            }
            return null;
        }

        public List<PermissionEntity> GetPermissionByOwnerId(string ownerId, int page, string order, string orderType)
        {
            // Pages hold 100 and start at zero: page 0 skips nothing, page 2 skips 200 and returns
            // documents 201 to 300 in the chosen order.
            int skip = page * 100;
            // By default the newest CreateTime comes first; CreateTime is a string, so the order
            // follows its text.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");
            if(order != null && order.Trim().Length > 0)
            {
                // Only the exact lowercase "desc" sorts descending; any other value, including
                // "DESC" or null, sorts ascending on the order field.
                if(orderType == "desc")
                {
                    sortBy = SortBy.Descending(order);
                }
                else
                {
                    sortBy = SortBy.Ascending(order);
                }
            }
            var cursor = _repository.Find(Query.EQ("OwnerId", ownerId)).SetSortOrder(sortBy).SetLimit(100).SetSkip(skip);
            if (cursor != null && cursor.Count() > 0)
            {
                List<PermissionEntity> result = cursor.ToList();
                Bind(result);
                return result;
            }
            return null;
        }

        public long CountPermissionByOwnerId(string ownerId, string condition)
        {
            MongoCursor<PermissionEntity> cursor = null;
            // A null condition counts every permission of the owner; any other value, even an
            // empty string, goes through the text filter below.
            if(condition == null)
                cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            else
            {
                // Regex.Escape turns the condition into a literal substring, e.g. "a.b" becomes
                // "a\.b", so the dot matches only a dot. With the "i" option the match ignores
                // case, and a document counts when CreateTime or RoleName contains the text.
                string pattern = Regex.Escape(condition);
                cursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId),
                            Query.Or(
                                        Query<PermissionEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i"))
                                        , Query<PermissionEntity>.Matches(x => x.RoleName, new BsonRegularExpression(pattern, "i"))
                                    )));

            }
            if (cursor != null)
                return cursor.Count();
            else
                return 0;
        }

        public List<PermissionEntity> SearchPermissionByOwnerId(string ownerId, int page, string condition, string order, string orderType)
        {
            int skip = page * 100;
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                {
                    sortBy = SortBy.Descending(order);
                }
                else
                {
                    sortBy = SortBy.Ascending(order);
                }
            }
            // Same filter as CountPermissionByOwnerId, but condition must not be null here, since
            // Regex.Escape throws on null.
            string pattern = Regex.Escape(condition);
            // The server sorts before it applies skip and limit, so each page is a slice of the
            // whole sorted, filtered result.
            var cursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId),
                            Query.Or(
                                        Query<PermissionEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i"))
                                        , Query<PermissionEntity>.Matches(x => x.RoleName, new BsonRegularExpression(pattern, "i"))
                                    ))).SetSortOrder(sortBy).SetLimit(100).SetSkip(skip);
            if (cursor != null && cursor.Count() > 0)
            {
                List<PermissionEntity> result = cursor.ToList();
                Bind(result);
                return result;
            }
            return null;
        }

        /// <summary>
        /// 获取全部权限
        /// </summary>
        /// <returns>PermissionEntity列表</returns>
        public List<PermissionEntity> GetPermissions()
        {
            // Loads the whole collection across all owners in one call, without paging.
            MongoCursor<PermissionEntity> cursor = _repository.Collection.FindAll();
            if (cursor != null && cursor.Count() > 0)
            {
                List<PermissionEntity> result = cursor.ToList();
                Bind(result);
                return result;
            }
            return null;
        }

        /// <summary>
        /// 通过角色名获取对象
        /// </summary>
        /// <param name="ownerId">拥有人id</param>
        /// <param name="roleName">角色名</param>
        /// <returns>PermissionEntity对象</returns>
        public PermissionEntity GetPermissionByRoleName(string ownerId, string roleName)
        {
            // RoleName and OwnerId must both match; if an owner has several roles with that name,
            // only the first in cursor order is returned.
            MongoCursor<PermissionEntity> cursor = _repository.Find(Query.And(Query.EQ("RoleName", roleName), Query.EQ("OwnerId", ownerId)));
            if (cursor != null && cursor.Count() >0 )
            {
                List<PermissionEntity> list = cursor.ToList();
                PermissionEntity result = list[0];
                Bind(new List<PermissionEntity>() { result });
                return result;
            }
            return null;
        }
        #endregion
        #region Modify

        /// <summary>
        /// 更新权限
        /// </summary>
        /// <param name="permission">PermissionEntity对象</param>
        public void UpdatePermission(PermissionEntity permission)
        {
            // Writes the whole entity through the repository's Save rather than changing single
            // fields.
            _repository.Save(permission);
        }
        #endregion
        #region Private Method

        private void Bind(List<PermissionEntity> permList)
        {
            // Null or empty lists return early, so no AccountUtils is created when there is
            // nothing to bind.
            if (permList == null || permList.Count == 0)
                return;
            // A new AccountUtils is made on each call and gets the same list objects that callers
            // receive, so anything it sets on them shows up in the returned results.
            AccountUtils account = new AccountUtils();
            account.BindPermissionAccountInfo(permList);
        }
        #endregion
        #endregion
    }
}
