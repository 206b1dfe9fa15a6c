/*
 * Reads and writes card relation records through a MongoRepository bound to their collection in
 * the constructor. Lookups by ObjectId, CardId or CardIdx return the first match or null. Paged
 * reads sort, skip and take up to 100 records, and return null rather than an empty list when
 * nothing is found. The filtered count and the search match the same free-text condition against
 * CreateTime, CardIdx and CardId. Writes remove by a list of ids, clear the whole collection, or
 * replace records that share a CardId with a new batch.
 */
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MiraLin.Entity.Card
{
    public class CardRelProxy : MiraLin.Entity.MongoProxy
    {
        /// <summary>
        /// Created once in the constructor from the collection name passed to the base class, and
        /// every method goes through it.
        /// </summary>
        private MongoRepository<CardRelEntity> _repository = null;

        public CardRelProxy(string ownerId)
            : base(CardRelEntity.CollectionName, ownerId)
        {
            _repository = new MongoRepository<CardRelEntity>(CollectionName);
        }

        public CardRelEntity GetCardRelById(string id)
        {
            MongoCursor<CardRelEntity> results = _repository.Find(Query<CardRelEntity>.EQ(x => x.Id, new ObjectId(id)));//根据ObjectId查询，并非character类型,注意new ObjectId(id)
            if (results != null && results.Count() > 0)
            {
                List<CardRelEntity> dataList = results.ToList();
                return dataList[0];
            }
            return null;
        }
        public long CountCardRels(string condition)
        {
            MongoCursor<CardRelEntity> results = null;

            if (condition != null)
            {
                // The condition is escaped and matched as literal text, case-insensitively.
                string pattern = Regex.Escape(condition);
                // The match is unanchored, so "a1" finds a CardIdx of "XA12" as well as "a1". A
                // record counts once even if several of its fields match.
                results = _repository.Find(Query.Or(
                    Query<CardRelEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                    Query<CardRelEntity>.Matches(x => x.CardIdx, new BsonRegularExpression(pattern, "i")),
                    Query<CardRelEntity>.Matches(x => x.CardId, new BsonRegularExpression(pattern, "i"))));
            }
            else
                results = _repository.Collection.FindAll();
            if (results != null)
                return results.Count();
            return 0;
        }
        public List<CardRelEntity> SearchCardRels(int page, string condition, string order, string orderType)
        {
            // Pages are zero-based with 100 records each: page 0 skips 0, and page 3 skips 300 and
            // returns records 301 to 400 in the chosen order.
            int skip = page * 100;
            // Without an order field, the newest CreateTime comes first, using string order
            // because CreateTime is text. With an order field, only the exact value "desc" sorts
            // descending, and any other orderType, including null, sorts ascending.
            IMongoSortBy sortBy = SortBy.Descending(new string[] { "CreateTime" });
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(new string[] { order });
                else
                    sortBy = SortBy.Ascending(new string[] { order });
            }
            string pattern = condition == null ? null : Regex.Escape(condition);
            MongoCursor<CardRelEntity> results = _repository.Find(Query.Or(
                    Query<CardRelEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                    Query<CardRelEntity>.Matches(x => x.CardIdx, new BsonRegularExpression(pattern, "i")),
                    Query<CardRelEntity>.Matches(x => x.CardId, new BsonRegularExpression(pattern, "i")))).
                    SetSortOrder(sortBy).
                    SetLimit(100).
                    SetSkip(skip);
            // Null, not an empty list, signals that nothing was found, so callers must check for
            // null.
            if (results != null && results.Count() > 0)
            {
                var dataList = results.ToList();
                return dataList;
            }
            return null;
        }
        public List<CardRelEntity> GetCardRels(int page, string order, string orderType)
        {
            int skip = page * 100;
            IMongoSortBy sortBy = SortBy.Descending(new string[] { "CreateTime" });
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(new string[] { order });
                else
                    sortBy = SortBy.Ascending(new string[] { order });
            }
            // Unfiltered counterpart of SearchCardRels, with the same paging and sort rules.
            MongoCursor<CardRelEntity> results = _repository.Collection.FindAll().
                    SetSortOrder(sortBy).
                    SetLimit(100).
                    SetSkip(skip);
            if (results != null && results.Count() > 0)
            {
                var dataList = results.ToList();
                return dataList;
            }
            return null;
        }
        public List<CardRelEntity> GetCardRels()
        {
            // Loads the whole collection into memory without paging.
            MongoCursor<CardRelEntity> results = _repository.Collection.FindAll();
            if (results != null && results.Count() > 0)
            {
                var dataList = results.ToList();
                return dataList;
            }
            return null;
        }
        public long CountCardRels()
        {
            // Counts every record with no filter, the same as CountCardRels(null).
            MongoCursor<CardRelEntity> results = _repository.Collection.FindAll();
            if (results != null)
                return results.Count();
            return 0;
        }
        public CardRelEntity GetCardRelByCardId(string cardId)
        {
            // A null CardId returns null without running a query. When several records share the
            // CardId, which one comes back depends on the cursor's unsorted order.
            if (cardId == null)
                return null;
            MongoCursor<CardRelEntity> results = _repository.Find(Query.EQ("CardId", cardId));
            if (results != null && results.Count() > 0)
            {
                var dataList = results.ToList();
                return dataList[0];
            }
            return null;
        }
        public CardRelEntity GetCardRelByCardIdx(string cardIdx)
        {
            if (cardIdx == null)
                return null;
            // Same first-match rule as GetCardRelByCardId, keyed on CardIdx instead.
            MongoCursor<CardRelEntity> results = _repository.Find(Query.EQ("CardIdx", cardIdx));
            if (results != null && results.Count() > 0)
            {
                var dataList = results.ToList();
                return dataList[0];
            }
            return null;
        }
        public void DeleteCardRels(List<string> ids)
        {
            // All ids are converted before anything is removed, so a string that is not a valid
            // ObjectId throws and no record is deleted.
            List<ObjectId> objIds = new List<ObjectId>();
            foreach (string id in ids)
            {
                objIds.Add(new ObjectId(id));
            }
            var query = Query<CardRelEntity>.In(x => x.Id, objIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// 清除整张数据表
        /// </summary>
        public void ClearCardRels()
        {
            _repository.Collection.RemoveAll();
        }

        public void AddCardRels(List<CardRelEntity> cardRelList)
        {
            List<string> cardIds = new List<string>();
            foreach (CardRelEntity crEntity in cardRelList)
            {
                cardIds.Add(crEntity.CardId);
            }
            // Removing first means each CardId in the batch is left with only the records from
            // this batch. Inserting first would let this removal delete the records just added.
            _repository.Collection.Remove(Query.In("CardId", cardIds.ConvertAll(x => (BsonValue)x)));
            _repository.Collection.InsertBatch(cardRelList);
        }

    }
}
