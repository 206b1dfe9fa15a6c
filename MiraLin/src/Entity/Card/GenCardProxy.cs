/*
 * Reads and writes general card documents the same way as the admin proxy: one MongoRepository
 * over the base collection name, with results passed through Bind to attach address data. Reads
 * that find nothing return null, and paged reads use a page size of 100. One overload pages by a
 * raw skip and limit instead. GetGenCardById never binds, and GetCardByUserIds binds only when
 * asked. AddCards merges a batch into the collection: cards whose CardId is already stored replace
 * that document, names that clash with stored names get a numeric suffix, and the rest are
 * inserted.
 */
using MiraLin.Data;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using MiraLin.Entity.Card;
using MiraLin.Utils;
namespace MiraLin.Entity.Card
{
    public class GenCardProxy : MongoProxy, Database.IStatisticable
    {
        /// <summary>
        /// Built once in the constructor over the base CollectionName and used by every method.
        /// </summary>
        MongoRepository<GenCardEntity> _repository = null;

        public GenCardProxy(string ownerId):base(GenCardEntity.CollectionName, ownerId) {
            _repository = new MongoRepository<GenCardEntity>(CollectionName);
        }

        /// <summary>
        /// Each card is saved separately. Save replaces the document with the same Id or inserts it
        /// when there is no match.
        /// </summary>
        public void UpdateCards(List<GenCardEntity> cardList) {
            foreach (GenCardEntity card in cardList) {
                _repository.Save(card);
            }
        }

        public GenCardEntity GetCardByCardId(string cardId)
        {
            if (cardId == null || cardId.Trim() == string.Empty)
                return null;
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query.EQ("CardId", cardId));
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                GenCardEntity entity = retList[0];
                Bind(new List<GenCardEntity>() { entity });
                return entity;
            }
            return null;
        }

        /// <summary>
        /// A null or empty list returns null without a query. Otherwise one $in query fetches every
        /// card whose CardId is in the list, and all results are bound.
        /// </summary>
        public List<GenCardEntity> GetCardsByCardIds(List<string> cardIds) {
            if (cardIds == null || cardIds.Count == 0)
                return null;
            IMongoQuery query = Query.In("CardId", cardIds.ConvertAll(x => (BsonValue)x));
            MongoCursor<GenCardEntity> cursor = _repository.Find(query);
            if (cursor != null && cursor.Count() > 0) {
                List<GenCardEntity> retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// Matches a stored LocationIds array that equals this sequence in the same order.
        /// </summary>
        public List<GenCardEntity> GetCardsInAddress(LinkedList<string> locationIds)
        {
            BsonArray bsonArray = new BsonArray();
            bsonArray.AddRange(locationIds.ToArray());
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query.EQ("LocationIds", bsonArray));
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }
        /// <summary>
        /// A malformed id string throws while the ObjectId is built, and the exception reaches the
        /// caller.
        /// </summary>
        public GenCardEntity GetCardById(string id) {
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query<GenCardEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (cursor != null && cursor.Count() > 0) {
                var retList = cursor.ToList();
                GenCardEntity entity = retList[0];
                Bind(new List<GenCardEntity>() { entity});
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetCardById but without Bind, so no address data is attached.
        /// </summary>
        public GenCardEntity GetGenCardById(string id)
        {
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query<GenCardEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                GenCardEntity entity = retList[0];
                return entity;
            }
            return null;
        }

        /// <summary>
        /// All ids are converted to ObjectId first, so a single malformed id throws before the
        /// query runs.
        /// </summary>
        public List<GenCardEntity> GetCardsByIds(List<string> ids){
            if(ids == null || ids.Count == 0)
                return null;
            List<ObjectId> tmp = new List<ObjectId>();
            foreach (string id in ids)
            {
                tmp.Add(new ObjectId(id));
            }
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query<GenCardEntity>.In(x => x.Id, tmp));
            if (cursor != null && cursor.Count() > 0)
            {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive equality on Name, with no blank check. Only the first matching
        /// card is returned.
        /// </summary>
        public GenCardEntity GetCardByName(string name) {
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query.EQ("Name", name));
            if (cursor != null && cursor.Count() > 0) {
                var retList = cursor.ToList();
                GenCardEntity entity = retList[0];
                Bind(new List<GenCardEntity>(){entity});
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Returns a list of every card with this UserId. A null or blank userId returns null
        /// without a query.
        /// </summary>
        public List<GenCardEntity> GetCardByUserId(string userId) {
            if (userId == null || userId.Trim() == string.Empty)
                return null;
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query.EQ("UserId", userId));
            if (cursor != null && cursor.Count() > 0) {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// bind defaults to false, so address data is attached only when the caller asks. Size
        /// honours skip and limit, but none are set here, so it equals the full match count.
        /// </summary>
        public List<GenCardEntity> GetCardByUserIds(List<string> userIdList, bool bind = false) {
            if (userIdList == null || userIdList.Count == 0)
                return null;
            MongoCursor<GenCardEntity> cursor = _repository.Find(Query.In("UserId", userIdList.ConvertAll(x=>(BsonValue)x)));
            if (cursor != null && cursor.Size() > 0) {
                List<GenCardEntity> retList = cursor.ToList();
                if (bind)
                    Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// Every card, sorted by LocationIds descending, with no paging.
        /// </summary>
        public List<GenCardEntity> GetCards() {
            MongoCursor<GenCardEntity> cursor = _repository.Collection.FindAll().SetSortOrder(MongoDB.Driver.Builders.SortBy.Descending("LocationIds"));
            if (cursor != null && cursor.Count() > 0) {
                var retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        }

        /// <summary>
        /// page is zero-based with 100 per page. The sort is LocationIds descending unless order is
        /// non-blank; then only an orderType of exactly "desc" gives descending order.
        /// </summary>
        public List<GenCardEntity> GetCards(int page , string order, string orderType)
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

            MongoCursor<GenCardEntity> cursor = _repository.Collection.FindAll().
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
        /// Pages by a raw offset, not by page number. A negative skip is raised to 0, and a limit
        /// of 0 or less returns null. A call with one int argument resolves here, with limit 100.
        /// For example GetCards(250, 50) returns documents 251 to 300 in natural order, unsorted.
        /// </summary>
        public List<GenCardEntity> GetCards(int skip, int limit = 100){
            if (limit <= 0)
                return null;
            if (skip <= 0)
                skip = 0;

            MongoCursor<GenCardEntity> cursor = _repository.Collection.FindAll().SetLimit(limit).SetSkip(skip);
            // Size counts only within skip and limit, so an offset past the end gives null rather
            // than an empty list.
            if (cursor != null && cursor.Size() > 0) {
                List<GenCardEntity> retList = cursor.ToList();
                Bind(retList);
                return retList;
            }
            return null;
        
        }

        public long CountCards(string condition) {
            MongoCursor<GenCardEntity> cursor = null;
            // Null means all records; any other text is matched literally, case-insensitively, in
            // Name, CardId and CreateTime.
            if (condition != null) {
                condition = Regex.Escape(condition);
                cursor = _repository.Find(
                        Query.Or(
                            Query<GenCardEntity>.Matches(x => x.Name, new BsonRegularExpression(condition, "i")),
                            Query<GenCardEntity>.Matches(x => x.CardId, new BsonRegularExpression(condition, "i")),
                            Query<GenCardEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                    ));
            }
            else
                cursor = _repository.Collection.FindAll();        

            // Count reports every match of the filter, ignoring paging.
            if(cursor != null)
                return cursor.Count();
            return 0;
        }


        /// <summary>
        /// condition must not be null, because Regex.Escape throws on null. Escaping makes the text
        /// match literally and case-insensitively in Name, CardId or CreateTime, then sort and
        /// paging are applied as in GetCards.
        /// </summary>
        public List<GenCardEntity> SearchCards(int page , string condition,string order, string orderType)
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

            condition = Regex.Escape(condition);
            MongoCursor<GenCardEntity> cursor = _repository.Find(
                Query.Or(Query<GenCardEntity>.Matches(x => x.Name, new BsonRegularExpression(condition, "i")),
                Query<GenCardEntity>.Matches(x => x.CardId, new BsonRegularExpression(condition, "i")),
                Query<GenCardEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")))).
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
        /// Every id is parsed before the single Remove, so one malformed id throws and nothing is
        /// deleted.
        /// </summary>
        public void DeleteCards(List<string> ids) {
            List<ObjectId> objIds = new List<ObjectId>();
            foreach (string id in ids) {
                objIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<GenCardEntity>.In(x=>x.Id, objIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// A null or empty list is ignored. Otherwise every card whose UserId is in the list is
        /// removed in one call.
        /// </summary>
        public void DeleteUsersCard(List<string> userIds) {
            if (userIds == null || userIds.Count == 0)
                return;
            IMongoQuery query = Query<GenCardEntity>.In(x=>x.UserId, userIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// Every stored card is loaded and compared with each incoming card. If the collection is
        /// empty, this whole block is skipped and cards are inserted with no CreateTime cleanup and
        /// no renaming. The returned list holds the Ids of updated cards first, then those of
        /// inserted cards.
        /// </summary>
        public List<string> AddCards(List<GenCardEntity> cardList) {
            if (cardList == null || cardList.Count == 0)
                return null;
            List<string> retIds = new List<string>();
            MongoCursor<GenCardEntity> cursor = _repository.Collection.FindAll();
            //判断卡号是否重复
            if (cursor != null && cursor.Count() > 0)
            {
                List<GenCardEntity> cardAll = cursor.ToList();
                List<GenCardEntity> editcards = new List<GenCardEntity>();
                foreach (GenCardEntity newCard in cardList)
                {
                    //修改时间格式
                    try
                    {
                        // A CreateTime that fails to parse, including null, is replaced with the
                        // current local time in the same format.
                        DateTime time = DateTime.Parse(newCard.CreateTime);
                        newCard.CreateTime = time.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    catch {
                        newCard.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    }

                    //已存在的记录执行修改
                    int sameName = 0;
                    // Names are compared only with stored cards, never with other cards in the
                    // same batch. A CardId match does not stop the loop, so a card being updated
                    // can still be renamed.
                    foreach (GenCardEntity oldCard in cardAll)
                    {
                        if (newCard.CardId == oldCard.CardId)
                        {
                            // Copies the stored document's Id so the later Save replaces that
                            // document instead of adding a new one.
                            newCard.Id = new ObjectId(oldCard.IdString);
                            editcards.Add(newCard);
                        }
                        else if (newCard.Name != null && newCard.Name.Trim().Length > 0 && oldCard.Name.Contains(newCard.Name))
                        {
                            //判断姓名重复  
                            int indx = 0;
                            // Strips the new name out of the stored name to see what is left. If
                            // the remainder is an integer, sameName becomes at least that integer
                            // plus one, and an exact duplicate sets it to 1. Example: stored
                            // "Tom", "Tom1" and "Tom2" with a new "Tom" give 1, then 2, then 3, so
                            // the new name becomes "Tom3". A stored "xTom" leaves "x" and changes
                            // nothing.
                            string changeName = oldCard.Name.Replace(newCard.Name,"");
                            if (Int32.TryParse(changeName, out indx))
                                sameName = sameName > indx ? sameName : indx + 1;
                            else if(changeName == "" && sameName == 0)
                                sameName = 1;
                        }
                    }

                    //修改姓名
                    if(sameName != 0 )
                        newCard.Name += sameName.ToString();
                }

                //判断数据库记录是否存在，如果存在则执行修改
                if (editcards.Count > 0)
                {
                    // Each edited card is saved over its stored document, then removed from
                    // cardList so the insert loop below does not insert it a second time.
                    foreach (GenCardEntity entity in editcards)
                    {
                        _repository.Save(entity);
                        retIds.Add(entity.IdString);
                        //从新卡列表中删除对应记录
                        cardList.Remove(entity);
                    }
                }
            }

            // Whatever is left in cardList is new, whether there is no CardId match or the
            // collection is empty, and is inserted one card at a time.
            foreach (GenCardEntity entity in cardList)
            {
                _repository.Insert(entity);
                retIds.Add(entity.IdString);
            }
            return retIds;
        }
         
        /// <summary>
        /// ownerId is not used. The count comes from CountCards(string.Empty), which uses the regex
        /// branch rather than FindAll.
        /// </summary>
        public long CountStatisticData(string ownerId)
        {
            return CountCards(string.Empty);
        }

        /// <summary>
        /// Does nothing on a null or empty list. Unlike the admin proxy, BindGenCardAddressInfo is
        /// given only the list, with no OwnerId.
        /// </summary>
        private void Bind(List<GenCardEntity> cardList)
        {
            if (cardList == null || cardList.Count == 0)
                return;
            AddressUtils addressUtils = new AddressUtils();
            addressUtils.BindGenCardAddressInfo(cardList);
        }
    }
}
