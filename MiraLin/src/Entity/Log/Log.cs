/*
 * Stores audit entries of who did which action and when, with arguments and a remark, and lets
 * callers page, sort, search, count and trace them. LogProxy reads and writes through a
 * MongoRepository. List queries return zero-based pages of 100 and default to newest CreateTime
 * first. The searches escape the caller's text so it matches literally. The device trace uses the
 * MAC as a pattern and limits results to a window of one day. List and single lookups return null
 * when nothing matches.
 */
using System;using System.Collections.Generic;using MongoDB.Bson;using MiraLin.Data;using MongoDB.Driver;using MongoDB.Driver.Builders;using System.Linq;
namespace MiraLin.Entity.Log
{
    public class LogEntity : MongoEntity
    {
        public string OwnerId { get; set; }public string CreateTime { get; set; }
        public string User { get; set; }public string Action { get; set; }
        public string Remark { get; set; }public string Arguments { get; set; }
        public LogEntity() { }
        public static string CollectionName = "log";public string IdString { get{ return Id.ToString(); } }
    }
}
namespace MiraLin.Entity.Log
{
    public class LogProxy : MongoProxy, Database.ITraceable<LogEntity>
    {
        private MongoRepository<LogEntity> _repository = null;
        public LogProxy(string ownerId) : base(LogEntity.CollectionName, ownerId) { _repository = new MongoRepository<LogEntity>(CollectionName); }
        public void AddLogs(List<LogEntity> logList)
        {
            _repository.Collection.InsertBatch(logList);
        }
        /// <summary>
        /// Sets one field, given by its stored name, to a string value on the entry with this id;
        /// an id that is not a valid ObjectId string throws.
        /// </summary>
        public void UpdateLog(string id, string name, string value)
        {
            _repository.Update(
                Query<LogEntity>.EQ(x => x.Id, new ObjectId(id)),
                Update.Set(name, value));
        }
        public void UpdateLog(LogEntity log)
        {
            _repository.Save(log);
        }
        public void DeleteLogs(List<string> ids)
        {
            List<ObjectId> reqIds = new List<ObjectId>();
            foreach (string id in ids)
            {
                reqIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<LogEntity>.In(x => x.Id, reqIds);
            _repository.Collection.Remove(query);
        }
        public void Clear()
        {
            // Removes every document in the collection.
            _repository.Collection.RemoveAll();
        }
        /// <summary>
        /// A null condition counts every entry. Otherwise the condition is matched as literal
        /// text, case-insensitively. This count leaves out Arguments, which SearchLogs does match,
        /// so the count and the search results can differ.
        /// </summary>
        public long CountLogs(string condition)
        {
            MongoCursor<LogEntity> cursor = null;
            if (condition != null)
            {
                // Escaping turns characters such as '.' or '(' into literals, so a search for
                // "a.b" matches text containing a.b but not aXb.
                condition = System.Text.RegularExpressions.Regex.Escape(condition);
                cursor = _repository.Find(
                    Query.Or(
                        Query<LogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                        Query<LogEntity>.Matches(x => x.User, new BsonRegularExpression(condition, "i")),
                        Query<LogEntity>.Matches(x => x.Action, new BsonRegularExpression(condition, "i")),
                        Query<LogEntity>.Matches(x => x.Remark, new BsonRegularExpression(condition, "i"))
                ));
            }
            else
            {
                cursor = _repository.Collection.FindAll();
            }
            // There is no paging here: the count covers every matching entry.
            if (cursor != null)
                return cursor.Count();
            return 0;
        }
        public List<LogEntity> GetOverdueLogs(int page, string startTime, string endTime)
        {
            // Page 1 skips 100 and returns entries 101 to 200. Entries run from startTime up to
            // but not including endTime, and the bounds are compared as strings.
            int skip = page * 100;
            MongoCursor<LogEntity> cursor = _repository.Find(Query.And(
                Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime))).SetLimit(100).SetSkip(skip);
            if (cursor != null && cursor.Count() > 0)
            {
                List<LogEntity> logList = cursor.ToList();
                return logList;
            }
            return null;
        }
        public List<LogEntity> GetLogs(int page, string order, string orderType)
        {
            int skip = page * 100;
            // order is a stored field name used as given. When it is null or blank, the sort stays
            // newest CreateTime first and orderType is ignored. Only the exact text "desc" sorts
            // descending; anything else, including "DESC" or null, sorts ascending.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }
            MongoCursor<LogEntity> cursor = _repository.Collection.FindAll().SetSortOrder(sortBy).SetLimit(100).SetSkip(skip);
            // Count() ignores skip and limit, so a page past the end yields an empty list, not
            // null.
            if (cursor != null && cursor.Count() > 0)
            {
                List<LogEntity> logList = cursor.ToList();
                return logList;
            }
            return null;
        }
        /// <summary>
        /// condition is matched as literal text, case-insensitively, against five fields; a
        /// match on any one of them is enough.
        /// </summary>
        public List<LogEntity> SearchLogs(int page, string condition, string order, string orderType)
        {
            int skip = page * 100;
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }
            // condition must not be null, because Regex.Escape throws on null; CountLogs accepts
            // null, but this method does not.
            condition = System.Text.RegularExpressions.Regex.Escape(condition);
            MongoCursor<LogEntity> cursor = _repository.Find(
                Query.Or(
                    Query<LogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                    Query<LogEntity>.Matches(x => x.User, new BsonRegularExpression(condition, "i")),
                    Query<LogEntity>.Matches(x => x.Action, new BsonRegularExpression(condition, "i")),
                    Query<LogEntity>.Matches(x => x.Arguments, new BsonRegularExpression(condition, "i")),
                    Query<LogEntity>.Matches(x => x.Remark, new BsonRegularExpression(condition, "i"))
            )).SetSortOrder(sortBy).SetLimit(100).SetSkip(skip);
            if (cursor != null && cursor.Count() > 0)
            {
                List<LogEntity> logList = cursor.ToList();
                return logList;
            }
            return null;
        }
        public LogEntity GetLog(string user, string time)
        {
            if (user == null || time == null)
                return null;
            // user and CreateTime must both match exactly as strings; if several entries share
            // both, the first one the query returns is given back.
            MongoCursor<LogEntity> cursor = _repository.Find(Query.And(Query.EQ("User", user), Query.EQ("CreateTime", time)));
            if (cursor != null && cursor.Count() > 0)
            {
                List<LogEntity> userList = cursor.ToList();
                return userList[0];
            }
            return null;
        }
        public LogEntity GetLog(string id)
        {
            // An id that is not a 24-digit hex string throws from the ObjectId constructor.
            IMongoQuery query = Query<LogEntity>.EQ(x => x.Id, new ObjectId(id));
            MongoCursor<LogEntity> cursor = _repository.Find(query);
            if (cursor != null && cursor.Count() > 0)
            {
                List<LogEntity> userList = cursor.ToList();
                return userList[0];
            }
            return null;
        }
        public List<LogEntity> GetDeviceTraceRecord(string date, string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            // date must parse with DateTime.Parse under the current culture, or this throws. A
            // date with no time of day parses as midnight, so the window is that whole day; a date
            // with a time runs 24 hours from that moment.
            DateTime d = DateTime.Parse(date);
            string today = DateTime.Parse(date).ToString("yyyy-MM-dd HH:mm:ss");
            string tomorrow = d.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"); //明天的此时此刻
            // mac is used as a regular-expression pattern without escaping and case-sensitively,
            // so it matches any Arguments text that contains it. The window bounds are compared as
            // strings in the yyyy-MM-dd HH:mm:ss layout.
            MongoCursor<LogEntity> cursor = _repository.Find(Query.And(
                Query.Matches("Arguments", mac), Query.GTE("CreateTime", today), Query.LT("CreateTime", tomorrow)
                )).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<LogEntity> logList = cursor.ToList();
                return logList;
            }
            return null;
        }
    }
}
