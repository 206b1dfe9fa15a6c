/*
 * Stores and pages call-quality records in a MongoDB collection through a MongoRepository, with
 * reads and deletes limited to one owner. Inserts go in as one batch, and updates save the whole
 * document. The two paged reads return 100 records per page, newest CreateTime first unless a sort
 * field is given. Each paged read runs a second cursor with the same filter to report the total.
 * Reads return null rather than an empty list when nothing matches, so callers must check for
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;
using MiraLin.Data;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Driver.Builders;
using MiraLin.Utils;

namespace MiraLin.Entity.Device
{
    public class CallQoSProxy
    {
        private GroupUtils _grpUtils = null;
        /// <summary>
        /// Every method reads and writes through this repository, which is bound to
        /// CallQoSEntity.CollectionName.
        /// </summary>
        private MongoRepository<CallQoSEntity> _repository = null;
        public CallQoSProxy()
        {
            _grpUtils = new GroupUtils();
            _repository = new MongoRepository<CallQoSEntity>(CallQoSEntity.CollectionName);
        }

        public void AddCallQoSs(List<CallQoSEntity> callQoSList)
        {
            // The whole list is sent as one batch insert, with no check for records that already
            // exist.
            _repository.Collection.InsertBatch<CallQoSEntity>(callQoSList);
        }

        public List<CallQoSEntity> GetCallQoSsByMac(string mac)
        {
            // A null, empty or whitespace-only MAC returns null without querying.
            if (null == mac || mac.Trim().Length == 0)
                return null;
            // This is an exact, case-sensitive match on the Mac field.
            MongoCursor<CallQoSEntity> result = _repository.Find(Query.EQ("Mac", mac));
            return GlobalUtils.CursorToList<CallQoSEntity>(result);
        }

        public void UpdateCallQoS(CallQoSEntity callQoS)
        {
            // Save replaces the stored document that has the same Id, or inserts it when there is
            // none, so every field of callQoS is written.
            _repository.Save(callQoS);
        }

        public void DeleteCallQoSs(List<string> ids, string ownerId)
        {
            List<ObjectId> oids = new List<ObjectId>();
            foreach (String id in ids)
            {
                // Each id must be a 24-hex-digit ObjectId string; a malformed id throws here,
                // before anything is removed.
                oids.Add(new ObjectId(id));
            }

            // Both the id and OwnerId must match, so ids that belong to another owner are left
            // untouched.
            IMongoQuery query = Query.And(Query<CallQoSEntity>.In(x => x.Id, oids), Query.EQ("OwnerId", ownerId));
            _repository.Collection.Remove(query);
        }

        public List<CallQoSEntity> SearchQoSs(string ownerId, int page, string condition, string order, string orderType, out long total)
        {
            // Pages start at zero: page 2 skips 200 records and takes the next 100.
            int skipNum = page * 100;
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");
            if (null != order && order.Trim().Length > 0)
            {
                // Only the exact string "desc" sorts descending; any other orderType, including
                // null or "DESC", sorts ascending on the given field name.
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }
            // Escaping turns the search text into a literal, case-insensitive substring, so "1.2"
            // becomes "1\.2" and matches "v1.2.0" but not "132"; a null condition makes
            // Regex.Escape throw.
            string pattern = Regex.Escape(condition);
            // A record is kept if it belongs to the owner and any one of the six fields contains
            // the text.
            MongoCursor<CallQoSEntity> cursor = _repository.Find(Query.And(
                Query.EQ("OwnerId", ownerId),
                Query.Or(
                    Query<CallQoSEntity>.Matches(x => x.Mac, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.Model, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.StartTime, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.StopTime, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.LocalId, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.RemoteId, new BsonRegularExpression(pattern, "i"))
                    ))).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipNum);

            // Uses the same filter with no sort, skip or limit, so its Count gives the total
            // across all pages.
            MongoCursor<CallQoSEntity> totalCursor = _repository.Find(Query.And(
                Query.EQ("OwnerId", ownerId),
                Query.Or(
                    Query<CallQoSEntity>.Matches(x => x.Mac, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.Model, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.StartTime, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.StopTime, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.LocalId, new BsonRegularExpression(pattern, "i")),
                    Query<CallQoSEntity>.Matches(x => x.RemoteId, new BsonRegularExpression(pattern, "i"))
                    )));
            total = 0;
            // MongoCursor.Count ignores Skip and Limit, so this tests whether anything matches at
            // all; a page past the end returns an empty list, not null.
            if (null != cursor && cursor.Count() > 0)
            {
                total = totalCursor.Count();
                List<CallQoSEntity> qosList = cursor.ToList<CallQoSEntity>();
                return qosList;
            }
            // Null means the owner has no record matching the text, and total stays 0.
            return null;
        }

        /// <summary>
        /// This is the same paging as SearchQoSs, with no text filter, so every record of the owner
        /// counts toward total.
        /// </summary>
        public List<CallQoSEntity> GetCallQoSs(string ownerId, int page, string order, string orderType, out long total)
        {
            int skipNum = page * 100;
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");
            if (null != order && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }
            MongoCursor<CallQoSEntity> cursor = _repository.Collection.Find(Query.EQ("OwnerId", ownerId)).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipNum);
            MongoCursor<CallQoSEntity> totalCursor = _repository.Collection.Find(Query.EQ("OwnerId", ownerId));
            total = 0;
            if (null != cursor && cursor.Count() > 0)
            {
                total = totalCursor.Count();
                List<CallQoSEntity> qosList = cursor.ToList<CallQoSEntity>();
                return qosList;
            }
            return null;
        }
    }
}
