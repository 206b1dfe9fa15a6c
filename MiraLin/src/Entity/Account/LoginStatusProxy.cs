/*
 * Reads and maintains login-status records kept in a MongoDB collection through a MongoRepository
 * of LoginStatusEntity. The single-record lookups by owner, document id or username each sort by
 * LoginTime descending and keep one match. They fill in Duration with the minutes elapsed since
 * that login before returning the record, or return null when nothing matches. The remaining
 * methods insert a record, list all records, set LastTime for an owner, and remove records by
 * owner, by username or all at once.
 */
using MiraLin.Data;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using MiraLin.Utils;

namespace MiraLin.Entity.Account
{
    public class LoginStatusProxy
    {
        private MongoRepository<LoginStatusEntity> _repository = null;

        public LoginStatusProxy()
        {
            // Each proxy builds its own repository bound to the collection named by
            // LoginStatusEntity.CollectionName.
            _repository = new MongoRepository<LoginStatusEntity>(LoginStatusEntity.CollectionName);
        }

        public void ClearLoginStatus()
        {
            // Removes every login-status document in the collection.
            _repository.Collection.RemoveAll();
        }

        public void AddLoginStatus(LoginStatusEntity loginStatus)
        {
            _repository.Insert(loginStatus);
        }

        public LoginStatusEntity GetLoginStatus(string ownerId)
        {
            var entity = _repository.Find(Query.EQ("OwnerId", ownerId))
                .SetSortOrder(SortBy.Descending(new string[] { "LoginTime" })).SetLimit(1);
            // The Count check only asks whether any document matches; the record returned is the
            // first one from the sorted, limited cursor.
            if (entity != null && entity.Count() > 0)
            {
                List<LoginStatusEntity> list = entity.ToList<LoginStatusEntity>();
                LoginStatusEntity obj = list[0];
                // Duration holds the whole minutes elapsed since login, so a login 2
                // h 5 min ago gives "125".
                obj.Duration = ((long)(DateTime.Now - Convert.ToDateTime(obj.LoginTime)).TotalMinutes).ToString();
                return obj;
            }

            return null;
        }

        public LoginStatusEntity GetLoginStatusById(string userId)
        {
            // Matches the record's own Id, not an owner field; the string must be a valid
            // 24-hex-digit ObjectId, or the constructor throws.
            var entity = _repository.Find(Query<LoginStatusEntity>.EQ(x => x.Id, new MongoDB.Bson.ObjectId(userId)))
                .SetSortOrder(SortBy.Descending(new string[] { "LoginTime" })).SetLimit(1);
            if (entity != null && entity.Count() > 0)
            {
                LoginStatusEntity obj = entity.FirstOrDefault<LoginStatusEntity>();
                obj.Duration = ((long)(DateTime.Now - Convert.ToDateTime(obj.LoginTime)).TotalMinutes).ToString();
                return obj;
            }

            return null;
        }

        public LoginStatusEntity GetLoginStatusByUsername(string username)
        {
            // A null username returns null without querying.
            if (username == null)
                return null;
            var entity = _repository.Find(Query.EQ("Username", username))
                .SetSortOrder(SortBy.Descending(new string[] {"LoginTime"})).SetLimit(1);
            var lxs = GlobalUtils.CursorToList<LoginStatusEntity>(entity);
            if (lxs != null && lxs.Count > 0)
            {
                LoginStatusEntity obj = lxs[0];
                obj.Duration = ((long)(DateTime.Now - Convert.ToDateTime(obj.LoginTime)).TotalMinutes).ToString();
                return obj;
            }
            return null;
        }

        public List<LoginStatusEntity> GetLoginStatus()
        {
            var entity = _repository.Collection.FindAll();
            // An empty collection gives null rather than an empty list, so callers must check for
            // null.
            if (entity != null && entity.Count() > 0)
            {
                List<LoginStatusEntity> list = entity.ToList<LoginStatusEntity>();
                return list;
            }

            return null;
        }

        public void UpdateLoginStatusTime(string ownerId, long currentTimestamp)
        {
            // Sets LastTime to the given timestamp on the records the repository's Update matches
            // for this owner; LoginTime, which Duration is based on, is left unchanged.
            _repository.Update(Query.EQ("OwnerId", ownerId), Update.Set("LastTime", currentTimestamp));
        }

        public void DeleteLoginStatus(string ownerId)
        {
            // Removes the documents whose OwnerId matches, with no sort or limit, so older records
            // for the owner are removed as well.
            _repository.Collection.Remove(Query.EQ("OwnerId", ownerId));
        }

        public void DeleteLoginStatusByUsername(string username)
        {
            _repository.Collection.Remove(Query.EQ("Username", username));
        }
    }
}
