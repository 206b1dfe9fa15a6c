#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Database;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

#endregion

namespace MiraLin.Entity.User
{
    /// <summary>
    /// User queries scoped to one owner's collection; most lookups return null instead of an empty
    /// list when nothing matches.
    /// </summary>
    public class UserProxy : MongoProxy, IStatisticable
    {
        /// <summary>
        ///   The userEntity repository.
        /// </summary>
        private MongoRepository<UserEntity> _repository = null;

        /// <summary>
        ///   Initializes a new instance of the <see cref="UserProxy" />
        ///   class.
        /// </summary>
        /// <param name="ownerId"> Specified owner id. </param>
        public UserProxy(string ownerId)
            : base(UserEntity.CollectionName, ownerId)
        {
            _repository = new MongoRepository<UserEntity>(CollectionName);
        }

        /// <summary>
        ///   Add user(s).
        /// </summary>
        /// <param name="userList"> User Entity list. </param>
        public void AddUsers(List<UserEntity> userList)
        {
            // Batch insert; a null or empty list is passed straight to the driver.
            _repository.Collection.InsertBatch(userList);
        }


        /// <summary>
        ///   update user information.
        /// </summary>
        /// <param name="user"> User Entity. </param>
        public void UpdateUser(UserEntity user)
        {
            // Save upserts by Id, replacing the whole stored document.
            _repository.Save(user);
        }

        /// <summary>
        ///   Delete users.
        /// </summary>
        /// <param name="ids"> All of User Entity's Id. </param>
        public void DeleteUsers(List<string> ids)
        {
            var bidIds = new List<ObjectId>();
            foreach (var id in ids)
            {
                // Each id must be a valid ObjectId hex string or the constructor throws before
                // anything is removed.
                bidIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<UserEntity>.In(x => x.Id, bidIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        ///   Query if have same username in the same address.
        /// </summary>
        /// <param name="username"> user name. </param>
        /// <param name="locationIds"> address ids. </param>
        public bool UserExist(string username, LinkedList<string> locationIds)
        {
            var bsonIds_location = new BsonArray();
            // Equality against an array matches only the exact same elements in the same order,
            // not any overlap.
            bsonIds_location.AddRange(locationIds.ToArray());

            var users =
                _repository.Find(Query.And(Query.EQ("UserName", username), Query.EQ("LocationIds", bsonIds_location)));

            if (users != null && users.Count() > 0)
                return true;
            return false;
        }

        /// <summary>
        ///   query the specific user by his/her id.
        /// </summary>
        /// <param name="userId"> user info id. </param>
        public UserEntity GetUserById(string userId)
        {
            // Throws if userId is not a valid ObjectId string.
            var users = _repository.Find(Query<UserEntity>.EQ(x => x.Id, new ObjectId(userId)));
            if (users != null && users.Count() > 0)
            {
                var list = users.ToList();
                return list[0];
            }
            return null;
        }

        /// <summary>
        ///   query the specific users by their unique id.
        /// </summary>
        /// <param name="ids"> user ids. </param>
        public List<UserEntity> GetUserByIds(List<string> ids)
        {
            // Null for empty input keeps callers from building an empty In query.
            if (ids == null || ids.Count == 0) return null;
            var objIds = ids.ConvertAll(x => new ObjectId(x));
            var users = _repository.Find(Query<UserEntity>.In(x => x.Id, objIds));
            // Size honours skip and limit, unlike Count, which ignores them.
            if (users != null && users.Size() > 0)
            {
                return users.ToList();
            }
            return null;
        }

        ///<summary>
        ///   query the specific user by his/her username &amp; createTime.
        ///</summary>
        ///<param name="username"> user's name. </param>
        ///<param name="createTime"> the create time of the user. </param>
        public UserEntity GetUser(string username, string createTime)
        {
            var users =
                _repository.Find(Query.And(Query.EQ("UserName", username), Query.EQ("CreateTime", createTime)));
            if (users != null && users.Count() > 0)
            {
                var list = users.ToList();
                return list[0];
            }
            return null;
        }

        /// <summary>
        ///   query the users in the specific addresses.
        /// </summary>
        /// <param name="locationIds"> Address ids. </param>
        public List<UserEntity> GetUsersInAddress(LinkedList<string> locationIds)
        {
            var bsonIds_location = new BsonArray();
            bsonIds_location.AddRange(locationIds.ToArray());
            var users = _repository.Find(Query.EQ("LocationIds", bsonIds_location));

            if (users != null && users.Count() > 0)
            {
                var list = users.ToList();
                return list;
            }
            return null;
        }

        /// <summary>
        ///   count Users.
        /// </summary>
        /// <param name="condition"> Search condition. </param>
        public long CountUsers(string condition)
        {
            MongoCursor<UserEntity> users = null;

            if (condition != null)
            {
                // Each term matches the condition as literal text, case-insensitively.
                condition = Regex.Escape(condition);
                users = _repository.Find(Query.Or(
                    Query<UserEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                    Query<UserEntity>.Matches(x => x.LocationIds, new BsonRegularExpression(condition, "i")),
                    Query<UserEntity>.Matches(x => x.UserName, new BsonRegularExpression(condition, "i")),
                    Query<UserEntity>.Matches(x => x.Phone, new BsonRegularExpression(condition, "i"))));
            }
            else
            {
                // Only a null condition counts everything; an empty string still goes through the
                // regex match, which every string field matches.
                users = _repository.Collection.FindAll();
            }

            if (users != null && users.Count() > 0)
            {
                // Materialises every matching document just to count them, although Count already
                // returned the total.
                var list = users.ToList();
                return list.Count;
            }
            return 0;
        }

        /// <summary>
        ///   Search users.
        /// </summary>
        /// <param name="page"> Page number. </param>
        /// <param name="condition"> Condition . </param>
        /// <param name="order"> Order string. </param>
        /// <param name="orderType"> Order type. </param>
        public List<UserEntity> SearchUsers(int page, string condition, string order, string orderType)
        {
            // Fixed page size of 100 with zero-based pages: page 2 skips 200 documents.
            var index = page * 100;

            var sortDocKeys = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortDocKeys = SortBy.Descending(order);
                else
                    sortDocKeys = SortBy.Ascending(order);
            }

            // A null condition lists all users, as in CountUsers; other text matches literally.
            condition = condition == null ? null : Regex.Escape(condition);
            var users =
                (condition != null
                     ? _repository.Find(Query.Or(Query<UserEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                                          Query<UserEntity>.Matches(x => x.LocationIds, new BsonRegularExpression(condition, "i")),
                                          Query<UserEntity>.Matches(x => x.UserName, new BsonRegularExpression(condition, "i")),
                                          Query<UserEntity>.Matches(x => x.Phone, new BsonRegularExpression(condition, "i"))))
                     : _repository.Collection.FindAll())
                           .SetSortOrder(sortDocKeys)
                           .SetLimit(100)
                           .SetSkip(index);

            // Count here ignores skip and limit, so a page past the end still passes this check
            // and returns an empty list.
            if (users != null && users.Count() > 0)
            {
                var list = users.ToList();
                return list;
            }

            return null;
        }

        /// <summary>
        ///   Get all users by page.
        /// </summary>
        /// <returns> The User list. </returns>
        public List<UserEntity> GetUsers(int page, string order, string orderType)
        {
            var index = page * 100;

            // Default order for listing is by location ids, not by creation time as in search.
            var sortDocKeys = SortBy.Descending("LocationIds");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortDocKeys = SortBy.Descending(order);
                else
                    sortDocKeys = SortBy.Ascending(order);
            }

            var users = _repository.Collection.FindAll().SetSortOrder(sortDocKeys).SetLimit(100).SetSkip(index);

            if (users != null && users.Count() > 0)
            {
                var list = users.ToList();
                return list;
            }
            return null;
        }

        /// <summary>
        ///   Get all users.
        /// </summary>
        /// <returns> The user list. </returns>
        public List<UserEntity> GetUsers()
        {
            var users = _repository.Collection.FindAll().SetSortOrder(SortBy.Descending("LocationIds"));

            if (users != null && users.Count() > 0)
            {
                var list = users.ToList();
                return list;
            }
            return null;
        }

        /// <summary>
        /// The ownerId argument is ignored; this proxy's own owner collection is counted.
        /// </summary>
        public long CountStatisticData(string ownerId)
        {
            return CountUsers(string.Empty);
        }
    }
}
