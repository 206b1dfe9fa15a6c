/*
 * Reads and writes admin card documents through a MongoRepository built over the collection name
 * that the base proxy receives. Each read runs one query and, when the cursor reports matches,
 * turns it into a list. That list goes through Bind, which has AddressUtils attach address data
 * using the proxy's OwnerId. Of the reads that return cards, only GetAdminCardById skips Bind. A
 * read with no match returns null, never an empty list, and every paged read uses a fixed page
 * size of 100. Writes use per-card Save, a bulk Remove by Id, or a remove-then-insert of whole
 * batches keyed by CardId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Driver;
using MiraLin.Entity.Card;
using MiraLin.Logger;
using MongoDB.Bson;
using MiraLin.Utils;
namespace MiraLin.Entity.Card
{
    public class AdminCardProxy:MongoProxy, Database.IStatisticable
    {
        /// <summary>
        /// Created once in the constructor and shared by every method, so every query and write
        /// goes to the one collection.
        /// </summary>
        MongoRepository<AdminCardEntity> _repository = null;

        /// <summary>
        /// The base class receives AdminCardEntity.CollectionName, and the CollectionName read in
        /// the body comes from that base. This keeps the repository on the same collection as the
        /// proxy.
        /// </summary>
        public AdminCardProxy(string ownerId):base(AdminCardEntity.CollectionName, ownerId) {
            _repository = new MongoRepository<AdminCardEntity>(CollectionName);
        }

        /// <summary>
        /// Cards are saved one at a time with no batching. Save replaces a document with the same
        /// Id, or inserts one when none exists, so cards without an Id become new documents.
        /// </summary>
        public void UpdateCards(List<AdminCardEntity> cardList) {
            foreach (AdminCardEntity card in cardList) {
                _repository.Save(card);
            }
        }

        /// <summary>
        /// An EQ against a whole BsonArray matches a stored LocationIds array that equals this
        /// sequence in the same order. For example ["a","b"] does not match a card stored with
        /// ["b","a"].
        /// </summary>
        public List<AdminCardEntity> GetCardsInAddress(LinkedList<string> locationIds)
        {
            BsonArray bsonArray = new BsonArray();
            bsonArray.AddRange(locationIds.ToArray());
            MongoCursor<AdminCardEntity> cursor = _repository.Find(Query.EQ("LocationIds", bsonArray));
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }
        /// <summary>
        /// new ObjectId(id) runs outside the try, so an id that is not a valid 24-digit hex
        /// ObjectId throws to the caller. The try covers only ToList, indexing and Bind: a failure
        /// there is traced and ends in null.
        /// </summary>
        public AdminCardEntity GetCardById(string id) {
            MongoCursor<AdminCardEntity> cursor = _repository.Find(Query<AdminCardEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (cursor != null && cursor.Count() > 0) {
                try {
                    var retList = cursor.ToList();
                    AdminCardEntity entity = retList[0];
                    Bind(new List<AdminCardEntity>() { entity });
                    return entity;
                } catch {
                    Logger.Logger.Trace("GetCardById", "id=" + id);                    
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetCardById, but the card comes back without Bind, so no address data is
        /// attached.
        /// </summary>
        public AdminCardEntity GetAdminCardById(string id) {
            MongoCursor<AdminCardEntity> cursor = _repository.Find(Query<AdminCardEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (cursor != null && cursor.Count() > 0) {
                try {
                    var retList = cursor.ToList();
                    AdminCardEntity entity = retList[0];
                    return entity;
                }
                catch {
                    Logger.Logger.Trace("GetAdminCardById", "id=" + id);
                }
            }
            return null;
        }

        /// <summary>
        /// A null or whitespace-only cardId returns null before any query is run. When several
        /// documents share a CardId, the first one the cursor yields is used.
        /// </summary>
        public AdminCardEntity GetCardByCardId(string cardId)
        {
            if (cardId == null || cardId.Trim() == string.Empty)
                return null;
            MongoCursor<AdminCardEntity> cursor = _repository.Find(Query.EQ("CardId", cardId));
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                AdminCardEntity entity = retList[0];
                Bind(new List<AdminCardEntity>() { entity});
                return entity;
            }
            return null;
        }

        public AdminCardEntity GetCardByCardIdx(string cardIdx) {
            MongoCursor<AdminCardEntity> cursor = _repository.Find(Query.EQ("CardIdx", cardIdx));
            if (cursor != null && cursor.Count() > 0) {
                var retList = cursor.ToList();
                AdminCardEntity entity = retList[0];
                Bind(new List<AdminCardEntity>(){entity});
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Returns every card in the collection, in the database's natural order, with no paging.
        /// </summary>
        public List<AdminCardEntity> GetCards() {
            MongoCursor<AdminCardEntity> cursor = _repository.Collection.FindAll();
            if (cursor != null && cursor.Count() > 0) {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// page is zero-based. Page 2 skips 200 documents and returns up to 100 more, sorted by
        /// CreateTime descending.
        /// </summary>
        public List<AdminCardEntity> GetCards(int page)
        {
            int skip = page * 100;
            MongoCursor<AdminCardEntity> cursor = _repository.Collection.FindAll().
                SetSortOrder(MongoDB.Driver.Builders.SortBy.Descending(new string[] { "CreateTime" })).
                SetLimit(100).SetSkip(skip);
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// The default sort is LocationIds descending. A non-blank order switches the sort to that
        /// field: descending only when orderType is exactly "desc", and ascending for any other
        /// value, including null.
        /// </summary>
        public List<AdminCardEntity> GetCards(int page, string order, string orderType) {
            int skip = page * 100;
            IMongoSortBy sortBy = MongoDB.Driver.Builders.SortBy.Descending("LocationIds");
            if (order != null && order.Trim().Length > 0) {
                if(orderType == "desc")
                    sortBy = MongoDB.Driver.Builders.SortBy.Descending(order); 
                else
                    sortBy = MongoDB.Driver.Builders.SortBy.Ascending(order);
            }

            MongoCursor<AdminCardEntity> cursor = _repository.Collection.FindAll().
            SetSortOrder(sortBy).SetLimit(100).SetSkip(skip);

            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// A null condition counts every document, while any other value goes through the escaped
        /// regex filter on three fields.
        /// </summary>
        public long CountCards(string condition) {
            MongoCursor<AdminCardEntity> cursor = null;
            if (condition != null) {
                // The condition is matched as literal text, case-insensitively.
                condition = Regex.Escape(condition);
                cursor = _repository.Find(
                        Query.Or(
                            Query<AdminCardEntity>.Matches(x => x.Name, new BsonRegularExpression(condition, "i")),
                            Query<AdminCardEntity>.Matches(x => x.CardId, new BsonRegularExpression(condition, "i")),
                            Query<AdminCardEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                    ));
            }
            else
                cursor = _repository.Collection.FindAll();        

            // Count on a MongoCursor counts every match of the query, so this is the total across
            // all pages.
            if(cursor != null)
                return cursor.Count();
            return 0;
        }

        /// <summary>
        /// condition must not be null, because Regex.Escape throws ArgumentNullException on null.
        /// Paging and sort rules match the three-argument GetCards.
        /// </summary>
        public List<AdminCardEntity> SearchCards(int page , string condition, string order, string orderType)
        {
            int skip = page * 100;
            IMongoSortBy sortBy = MongoDB.Driver.Builders.SortBy.Descending("LocationIds");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = MongoDB.Driver.Builders.SortBy.Descending(order);
                else
                    sortBy = MongoDB.Driver.Builders.SortBy.Ascending(order);
            }

            // Escaping makes the text match literally. For example "a.b" matches "xa.by" but not
            // "axb", and the "i" option ignores case.
            condition = Regex.Escape(condition);
            MongoCursor<AdminCardEntity> cursor = _repository.Find(
                Query.Or(Query<AdminCardEntity>.Matches(x => x.Name, new BsonRegularExpression(condition, "i")),
                Query<AdminCardEntity>.Matches(x => x.CardId, new BsonRegularExpression(condition, "i")),
                Query<AdminCardEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")))).
                SetSortOrder(sortBy).
                SetLimit(100).SetSkip(skip);
            // Count ignores skip and limit, so a page past the last match passes this check and
            // returns an empty list rather than null.
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }


        /// <summary>
        /// Every id is parsed before anything is removed, so one malformed id throws and nothing is
        /// deleted. All valid ids are removed in a single Remove.
        /// </summary>
        public void DeleteCards(List<string> ids) {
            List<ObjectId> objIds = new List<ObjectId>();
            foreach (string id in ids) {
                objIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<AdminCardEntity>.In(x => x.Id, objIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// Replaces cards by CardId: stored documents sharing any incoming CardId are removed
        /// first, then the whole list is inserted. Doing it in this order keeps a stored copy from
        /// surviving next to the new one. The remove and the insert are two separate calls, and
        /// duplicate CardIds within the input list are all inserted.
        /// </summary>
        public void AddCards(List<AdminCardEntity> adminCardList)
        {
            List<string> cardIdList = new List<string>();
            foreach (AdminCardEntity entity in adminCardList) {
                cardIdList.Add(entity.CardId);
            }
            _repository.Collection.Remove(Query.In("CardId", cardIdList.ConvertAll(x=>(BsonValue)x)));
            _repository.Collection.InsertBatch(adminCardList);
        }


        /// <summary>
        /// ownerId is not used. The count comes from CountCards with string.Empty, which goes down
        /// the regex branch, not FindAll.
        /// </summary>
        public long CountStatisticData(string ownerId)
        {
            return CountCards(string.Empty);
        }

        /// <summary>
        /// Does nothing on a null or empty list. Otherwise a new AddressUtils fills in address data
        /// using this proxy's OwnerId and a null third argument.
        /// </summary>
        private void Bind(List<AdminCardEntity> cardList) {
            if (cardList == null || cardList.Count == 0)
                return;
            AddressUtils addressUtils = new AddressUtils();
            addressUtils.BindAdminCardAddressInfo(cardList, OwnerId, null);
        }
    }
}
