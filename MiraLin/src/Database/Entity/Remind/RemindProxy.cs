/*
 * Reads and writes remind documents through one MongoRepository bound to the remind collection,
 * created in the constructor. Listing and searching share one pattern: build a sort that defaults
 * to CreateTime descending, then run the query twice, once unpaged for the total and once sorted,
 * skipped and limited to a page of 100. When that page holds nothing they return null rather than
 * an empty list. The other methods insert, save, remove by a list of ids and fetch by id, parsing
 * id strings into ObjectId.
 */
using Database.Entity.Remind;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Database.Entity.Remind
{
    /// <summary>
    /// 提醒数据访问
    /// </summary>
    public class RemindProxy
    {
        private MongoRepository<RemindEntity> _repository;

        public RemindProxy()
        {
            _repository = new MongoRepository<RemindEntity>(RemindEntity.CollectionName);
        }

        public List<RemindEntity> GetReminds(string ownerId, int page, string order, string orderType, out long count)
        {
            // Pages are zero-based and fixed at 100 items, so page 0 skips nothing and page 3
            // skips 300.
            var start = page * 100;

            IMongoSortBy sortBy = MongoDB.Driver.Builders.SortBy.Descending("CreateTime");
            // A blank order keeps CreateTime descending; any orderType other than exactly "desc",
            // including null, sorts ascending on the given field.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                {
                    sortBy = MongoDB.Driver.Builders.SortBy.Descending(order);
                }
                else
                {
                    sortBy = MongoDB.Driver.Builders.SortBy.Ascending(order);
                }
            }

            MongoCursor<RemindEntity> total = null;
            MongoCursor<RemindEntity> list = null;

            // A null or blank ownerId lists every remind; otherwise only that owner's reminds are
            // listed.
            if (ownerId == null || ownerId.Trim().Length == 0)
            {
                total = _repository.Collection.FindAll();
                list = _repository.Collection.FindAll().SetSortOrder(sortBy).SetSkip(start).SetLimit(100);
            }
            else
            {
                total = _repository.Find(Query.EQ("OwnerId", ownerId));
                list = _repository.Find(Query.EQ("OwnerId", ownerId)).SetSortOrder(sortBy).SetSkip(start).SetLimit(100);
            }

            // count stays 0 whenever the requested page is empty, even if earlier pages hold
            // matches, because the total is read only after the page is found non-empty.
            count = 0;

            if (list != null && list.Count() > 0)
            {
                count = total.LongCount();
                var lis = list.ToList();
                if (lis != null && lis.Count > 0)
                {
                    return lis;
                }
            }

            return null;
        }

        /// <summary>
        /// A null remind is ignored without error.
        /// </summary>
        public void AddRemind(RemindEntity remind)
        {
            if (remind == null)
            {
                return;
            }

            _repository.Insert(remind);
        }

        public List<RemindEntity> SearchReminds(string ownerId, int page, string order, string orderType, string condition, out long count)
        {
            var start = page * 100;

            IMongoSortBy sortBy = MongoDB.Driver.Builders.SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                {
                    sortBy = MongoDB.Driver.Builders.SortBy.Descending(order);
                }
                else
                {
                    sortBy = MongoDB.Driver.Builders.SortBy.Ascending(order);
                }
            }

            //近期提醒：有效期、提醒主题、创建时间
            string pattern = Regex.Escape(condition);
            // Matches when condition lies inside the validity window, or when condition appears
            // case-insensitively in Topic or CreateTime. The window test compares strings, so it
            // only works when the times share one sortable text format. Regex.Escape makes
            // characters such as . or * match literally, and a null condition makes it throw.
            var query = Query.Or(
                Query.And(Query.LTE("StartValidTime", condition), Query.GTE("EndValidTime", condition)),
                Query.Or(
                    Query<RemindEntity>.Matches(x => x.Topic, new BsonRegularExpression(pattern, "i")),
                    Query<RemindEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i"))
                )
            );

            MongoCursor<RemindEntity> total = null;
            MongoCursor<RemindEntity> list = null;

            if (ownerId == null || ownerId.Trim().Length == 0)
            {
                total = _repository.Find(query);
                list = _repository.Find(query).SetSortOrder(sortBy).SetSkip(start).SetLimit(100);
            }
            else
            {
                // The owner filter wraps the whole search query in an AND, so it restricts every
                // branch of the OR.
                total = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), query));
                list = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), query)).SetSortOrder(sortBy).SetSkip(start).SetLimit(100);
            }

            count = 0;

            if (list != null && list.Count() > 0)
            {
                count = total.LongCount();
                var lis = list.ToList();
                if (lis != null && lis.Count > 0)
                {
                    return lis;
                }
            }

            return null;
        }

        /// <summary>
        /// A null or empty list does nothing; every id is parsed before Remove runs, so one
        /// malformed string throws and nothing is deleted.
        /// </summary>
        public void RemoveReminds(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
            {
                return;
            }

            var objIds = new List<ObjectId>();
            foreach (var id in ids)
            {
                objIds.Add(new ObjectId(id));
            }

            var query = Query<RemindEntity>.In(x => x.Id, objIds);

            _repository.Collection.Remove(query);
        }

        public void UpdateRemind(RemindEntity remind)
        {
            if (remind == null)
            {
                return;
            }

            // Replacement of the stored document is left to the repository's Save; a null remind
            // is ignored.
            _repository.Save(remind);
        }

        public RemindEntity GetRemindById(string id)
        {
            // A malformed id throws while it is parsed into an ObjectId; when a match exists, the
            // cursor is read into a list and its first document is returned, otherwise null.
            var query = Query<RemindEntity>.EQ(x => x.Id, new ObjectId(id));
            var cursor = _repository.Find(query);
            if (cursor != null && cursor.Count() > 0)
            {
                return cursor.ToList()[0];
            }

            return null;
        }

        /// <summary>
        /// Returns reminds valid at timeNow whose Level equals level, newest first and unpaged.
        /// Because Level must already equal level, the SYS branch of the OR widens results only
        /// when level is 0, and then every valid system remind passes whatever its audience. For
        /// other levels, Audience must be "All" or contain audienceId as a case-sensitive
        /// substring.
        /// </summary>
        public List<RemindEntity> SearchOneReminds(int level, string timeNow, string audienceId)
        {
            IMongoSortBy sortBy = MongoDB.Driver.Builders.SortBy.Descending("CreateTime");

            //近期提醒：消息还在有效期内、提醒等级匹配、提醒对象为全部用户、指定人或系统级别
            var query = Query.And(
                Query.And(Query.LTE("StartValidTime", timeNow), Query.GTE("EndValidTime", timeNow), Query.EQ("Level", level)),
                Query.Or(Query.EQ("Audience", "All"), Query.Matches("Audience", new BsonRegularExpression(new Regex(Regex.Escape(audienceId)))), Query.EQ("Level", RemindLevel.SYS))
            );

            MongoCursor<RemindEntity> list = null;

            _repository.Find(query);
            list = _repository.Find(query).SetSortOrder(sortBy);

            if (list != null && list.Count() > 0)
            {
                var lis = list.ToList();
                if (lis != null && lis.Count > 0)
                {
                    return lis;
                }
            }

            return null;
        }
    }
}
