/*
 * Reads and writes access-log entities in a MongoDB collection through a typed repository. It also
 * offers counts, paged listings, free-text searches and lookups by MAC, card number or creation
 * time. Every paged query skips page × 100 documents and returns at most 100, sorted by a
 * caller-chosen field or by CreateTime descending. Free-text input is regex-escaped and matched
 * case-insensitively against several fields at once. Each method that returns entities first
 * passes them through Bind, which attaches device and card details. When nothing matches, those
 * methods return null rather than an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MongoDB.Driver.Builders;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using System.Text.RegularExpressions;
using MiraLin.Utils;

namespace MiraLin.Entity.Log
{
    /// <summary>
    /// Proxy for the log collection, built on MongoProxy, which supplies CollectionName and
    /// OwnerId; Bind uses OwnerId to scope card lookups.
    /// </summary>
    public class EgsLogProxy : MongoProxy
    {
        /// <summary>
        /// Typed repository over the same collection the base was given; all reads and writes below
        /// go through it, either via its Find helper or its raw Collection.
        /// </summary>
        private MongoRepository<EgsLogEntity> _repository = null;

        /// <summary>
        /// The ownerId is kept by the base and is used later only when card information is bound
        /// onto results.
        /// </summary>
        public EgsLogProxy(string ownerId)
            : base(EgsLogEntity.CollectionName, ownerId)
        {
            // The repository is created after the base constructor runs, so CollectionName is
            // already set to EgsLogEntity.CollectionName here.
            _repository = new MongoRepository<EgsLogEntity>(CollectionName);
        }

        /// <summary>
        /// 增加日志
        /// </summary>
        /// <param name="logList"></param>
        public void AddLogs(List<EgsLogEntity> logList)
        {
            // Writes the whole list in one batch insert call.
            _repository.Collection.InsertBatch(logList);
        }
        
        /// <summary>
        /// 删除日志
        /// </summary>
        /// <param name="ids"></param>
        public void DeleteLogs(List<string> ids)
        {
            // Every id string is turned into an ObjectId before anything is removed, so one
            // malformed id throws and no document is deleted.
            List<ObjectId> objList = new List<ObjectId>();
            foreach (string id in ids)
            {
                objList.Add(new ObjectId(id));
            }

            // A single $in query removes all listed ids in one call; ids that match no document
            // are ignored, and an empty list matches nothing.
            IMongoQuery query = Query<EgsLogEntity>.In(x => x.Id, objList);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// 清空
        /// </summary>
        public void Clear()
        {
            // Removes every document in the collection, with no filter on owner or any other
            // field.
            _repository.Collection.RemoveAll();
        }

        /// <summary>
        /// 统计记录数
        /// </summary>
        /// <param name="condition"></param>
        /// <returns></returns>
        public long CountEgsLogs(string condition)
        {
            // Only a null condition means "count everything"; an empty string still takes the
            // regex branch.
            MongoCursor<EgsLogEntity> resultCursor = null;
            //如果搜索条件为空，则搜索全部
            if (condition != null)
            {
                // Escaping makes characters such as '.' or '(' match literally, so user text is
                // treated as a plain substring.
                condition = EscapePattern(condition);
                // A document is counted if any one of six fields contains the text, ignoring case
                // ("i" option). For example, "ab" matches a Mac containing "AB".
                resultCursor = _repository.Find(Query.Or(Query<EgsLogEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.Result, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.Operator, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.CardNumber, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.AccessType, new BsonRegularExpression(condition, "i"))));
            }
            else
                resultCursor = _repository.Collection.FindAll();

            // The count comes from loading the matching documents into a list and taking its
            // length, so the cost grows with the number of matches. An empty result yields 0.
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                return egsLogList.Count;
            }
            return 0;
        }

        /// <summary>
        /// Counts the logs of one exact MAC. A non-blank condition further narrows them to those
        /// where Result, Operator, CreateTime or CardNumber contains it. Mac and AccessType are not
        /// searched by the text here.
        /// </summary>
        public long CountEgsLogsByMac(string mac, string condition)
        {
            MongoCursor<EgsLogEntity> resultCursor = null;
            // Null, empty or whitespace-only conditions all fall back to the plain MAC filter.
            if (condition == null || condition.Trim() == string.Empty)
                resultCursor = _repository.Find(Query.EQ("Mac", mac));
            else
            {
                condition = EscapePattern(condition);
                // The MAC equality and the OR of substring matches are combined with AND, so both
                // must hold.
                resultCursor = _repository.Find(
                    Query.And(Query.EQ("Mac", mac),
                    Query.Or(Query<EgsLogEntity>.Matches(x => x.Result, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.Operator, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                    , Query<EgsLogEntity>.Matches(x => x.CardNumber, new BsonRegularExpression(condition, "i")))));
            }
            // As in CountEgsLogs, the number returned is the size of the fully loaded result list,
            // or 0 when nothing matches.
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                return egsLogList.Count;
            }
            return 0;
        }

        /// <summary>
        /// 获取分页记录
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public List<EgsLogEntity> GetEgsLogsByDate(int page, string date, string order, string orderType, out long total)
        {
            // Pages are zero-based and fixed at 100 records: page 0 skips 0, page 3 skips 300.
            int skipRecord = page * 100;
            MongoCursor<EgsLogEntity> resultCursor = null;
            MongoCursor<EgsLogEntity> resultCursorTotal = null;
            List<EgsLogEntity> egsLogList = null;

            // Default order is newest first. A non-blank order field replaces it, and orderType
            // selects the direction: exactly "desc" gives descending, and any other value,
            // including null, gives ascending.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }
            // DateTime.Parse runs outside the try block, so an unparseable or null date throws to
            // the caller.
            DateTime tempTime = DateTime.Parse(date);
            //将时间格式格式化为yyyy/MM/dd HH:mm:ss
            string startTime = DateTime.Parse(date).ToString("yyyy/MM/dd HH:mm:ss");
            //将时间+1 加一天
            string endTime = tempTime.AddDays(1).ToString("yyyy/MM/dd HH:mm:ss");
            // total stays 0 unless the page has results.
            total = 0;

            // Both windows run from midnight of the given day, inclusive, to midnight of the next
            // day, exclusive. The bounds are strings, so documents are selected by string
            // comparison of CreateTime against this "yyyy/MM/dd HH:mm:ss" form. The '/' in the
            // format is the current culture's date separator.
            try
            {
                // This cursor has no skip or limit, so it counts every log in the day window, not
                // just this page.
                resultCursorTotal = _repository.Collection.Find(Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime)));
                // The query is sent when Count or ToList runs, so a failure at that point is also
                // caught below.
                resultCursor = _repository.Collection.Find(Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime))).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
                // total and the list are filled only when the page cursor reports matches.
                if (resultCursor != null && resultCursor.Count() > 0)
                {
                    total = resultCursorTotal.Count();
                    egsLogList = resultCursor.ToList<EgsLogEntity>();
                }
            }
            catch
            {
                // Fallback path: the same day filter, skip and limit, but without the sort order,
                // so page order is whatever the server returns.
                resultCursor = _repository.Collection.Find(Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime))).SetLimit(100).SetSkip(skipRecord);
                if (resultCursor != null && resultCursor.Count() > 0)
                {
                    total = resultCursorTotal.Count();
                    egsLogList = resultCursor.ToList<EgsLogEntity>();
                }
            }

            // The list is returned only if it holds at least one entity; otherwise null is
            // returned.
            if (egsLogList != null && egsLogList.Count > 0)
            {
                //绑定MAC、卡片信息
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 条件查询
        /// </summary>
        /// <param name="page"></param>
        /// <param name="date"></param>
        /// <param name="condition"></param>
        /// <param name="order"></param>
        /// <param name="orderType"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public List<EgsLogEntity> SearchEgsLogsByDate(int page, string date, string condition, string order, string orderType, out long total)
        {
            // Zero-based page of 100, as in the other paged methods.
            int skipRecord = page * 100;
            // Same ordering rule: newest first unless a field is given, and only "desc" reverses
            // it.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            // Both window bounds derive from the parsed date: its midnight, and midnight one day
            // later, as strings.
            DateTime tempTime = DateTime.Parse(date);
            //将时间格式格式化为yyyy/MM/dd HH:mm:ss
            string startTime = DateTime.Parse(date).ToString("yyyy/MM/dd HH:mm:ss");
            //将时间+1 加一天
            string endTime = tempTime.AddDays(1).ToString("yyyy/MM/dd HH:mm:ss");

            total = 0;
            // The text is escaped once and reused in all six regexes of both queries below.
            condition = EscapePattern(condition);
            // Filter: CreateTime inside the day window AND any of Mac, Result, Operator,
            // CreateTime, CardNumber or AccessType containing the text, ignoring case.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(
                Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime),
                Query.Or(Query<EgsLogEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Result, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Operator, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CardNumber, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.AccessType, new BsonRegularExpression(condition, "i"))))
                ).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);

            // The same filter without sort, skip or limit, used only to report the total number of
            // matches across all pages.
            MongoCursor<EgsLogEntity> resultCursorTotal = _repository.Find(
                Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime),
                Query.Or(Query<EgsLogEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Result, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Operator, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CardNumber, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.AccessType, new BsonRegularExpression(condition, "i")))));

            // When the page is empty, null is returned and total stays 0.
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                total = resultCursorTotal.Count();
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 获取分页记录
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public List<EgsLogEntity> GetEgsLogs(int page, string order, string orderType)
        {
            // page × 100 documents are skipped; for example, page 1 returns records 101 to 200 of
            // the chosen order.
            int skipRecord = page * 100;
            MongoCursor<EgsLogEntity> resultCursor = null;
            List<EgsLogEntity> egsLogList = null;

            // Default sort is CreateTime descending; the order and orderType rules match the other
            // paged methods.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            // If the sorted read throws, the catch repeats it unsorted with the same skip and
            // limit.
            try
            {
                resultCursor = _repository.Collection.FindAll().SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
                if (resultCursor != null && resultCursor.Count() > 0)
                    egsLogList = resultCursor.ToList<EgsLogEntity>();
               
            }
            catch
            {
                // Unsorted fallback; no total is computed by this overload.
                resultCursor = _repository.Collection.FindAll().SetLimit(100).SetSkip(skipRecord);
                if (resultCursor != null && resultCursor.Count() > 0)
                    egsLogList = resultCursor.ToList<EgsLogEntity>();
            }

            // Empty or failed pages give null; otherwise the entities get device and card data
            // before being returned.
            if (egsLogList != null && egsLogList.Count > 0)
            {
                //绑定MAC、卡片信息
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 获取过期的记录
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="page"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public List<EgsLogEntity> GetOverdueEgsLogs(string mac, int page, string startTime, string endTime)
        {
            // The three conditions must all hold: exact MAC, and CreateTime with startTime <=
            // CreateTime < endTime, compared as strings exactly as passed in.
            int skipRecord = page * 100;
            // No sort order is set here, so the server decides which 100 records fall on each
            // page.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(Query.And(
                Query.EQ("Mac", mac), Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime))).SetLimit(100).SetSkip(skipRecord);
            // Null is returned when nothing matches.
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                //绑定MAC、卡片信息
                this.Bind(egsLogList);
                return egsLogList;
            }

            return null;
        }

        /// <summary>
        /// 获取分页记录
        /// </summary>
        /// <param name="page"></param>
        /// <param name="cardId"></param>
        /// <param name="mac"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
        public List<EgsLogEntity> GetEgsLogs(int page, string order, string orderType, string cardId, string mac, string startTime, string endTime, out long total)
        {
            // Skip for the zero-based page of 100.
            int skipRecord = page * 100;
            // Sort chosen as in the other paged methods: CreateTime descending unless an order
            // field is given.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            // Each optional filter is added only when its argument is non-blank. Any combination,
            // including none, is allowed.
            List<IMongoQuery> queryList = new List<IMongoQuery>();
            if (cardId != null && cardId.Trim().Length > 0)
            {
                // Card number must match exactly.
                queryList.Add(Query.EQ("CardNumber", cardId));
            }
            if (mac != null && mac.Trim().Length > 0)
            {
                // MAC must match exactly.
                queryList.Add(Query.EQ("Mac", mac));
            }
            // The time range is applied only when both bounds are non-blank; a single bound on its
            // own is ignored.
            if (startTime != null && startTime.Trim().Length > 0
                && endTime != null && endTime.Trim().Length > 0)
            {
                queryList.Add(Query.GTE("CreateTime", startTime));
                queryList.Add(Query.LT("CreateTime", endTime));
            }

            MongoCursor<EgsLogEntity> resultCursor = null;
            MongoCursor<EgsLogEntity> resultCursorTotal = null;
            // With no filters the whole collection is used. One filter is used as is, and several
            // are ANDed. For example, a MAC plus both times gives three ANDed conditions.
            if (queryList.Count > 0)
            {
                IMongoQuery query = null;
                if (queryList.Count > 1)
                    query = Query.And(queryList.ToArray());
                else
                    query = queryList[0];

                // The unpaged cursor supplies the total across all pages; the second one reads
                // only the sorted page.
                resultCursorTotal = _repository.Find(query);
                resultCursor = _repository.Find(query).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
            }
            else
            {
                // No filters: the total is the size of the whole collection.
                resultCursorTotal = _repository.Collection.FindAll();
                resultCursor = _repository.Collection.FindAll().SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
            }

            // total is set only when the page has results; otherwise 0 and null are returned.
            total = 0;
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                total = resultCursorTotal.Count();
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 条件查询
        /// </summary>
        /// <param name="page"></param>
        /// <param name="condition"></param>
        /// <param name="order"></param>
        /// <param name="orderType"></param>
        /// <param name="cardId"></param>
        /// <param name="mac"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public List<EgsLogEntity> SearchEgsLogs(int page, string condition, string order, string orderType,
            string cardId, string mac, string startTime, string endTime, out long total)
        {
            // Skip for the zero-based page of 100.
            int skipRecord = page * 100;
            // Same ordering rule as the other paged methods.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            // Optional exact filters, each added only when non-blank, as in the GetEgsLogs
            // overload with the same filter arguments.
            List<IMongoQuery> queryList = new List<IMongoQuery>();
            if (cardId != null && cardId.Trim().Length > 0)
            {
                queryList.Add(Query.EQ("CardNumber", cardId));
            }
            if (mac != null && mac.Trim().Length > 0)
            {
                queryList.Add(Query.EQ("Mac", mac));
            }
            // Both bounds are needed; one alone adds no time filter.
            if (startTime != null && startTime.Trim().Length > 0
                && endTime != null && endTime.Trim().Length > 0)
            {
                queryList.Add(Query.GTE("CreateTime", startTime));
                queryList.Add(Query.LT("CreateTime", endTime));
            }

            // The free-text part is always applied here. It is escaped so it matches as a literal,
            // case-insensitive substring.
            condition = EscapePattern(condition);
            IMongoQuery conditionQuery = Query.Or(Query<EgsLogEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Result, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Operator, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CardNumber, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.AccessType, new BsonRegularExpression(condition, "i")));
            // Because the text clause is always appended, the list has more than one entry exactly
            // when some optional filter was given.
            queryList.Add(conditionQuery);

            // With filters present, the filters and the text clause are ANDed; otherwise the text
            // clause is the whole query.
            IMongoQuery query = null;
            if (queryList.Count > 1)
                query = Query.And(queryList.ToArray());
            else
                query = conditionQuery;

            total = 0;
            // Unpaged cursor used only for the total number of matches.
            MongoCursor<EgsLogEntity> resultCursorTotal = _repository.Find(query);
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(query).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
            // Null with total 0 when the page is empty.
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                total = resultCursorTotal.Count();
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 查询所有日志
        /// </summary>
        /// <param name="page"></param>
        /// <param name="condition"></param>
        /// <param name="order"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public List<EgsLogEntity> SearchEgsLogs(int page, string condition, string order, string orderType)
        {
            // Skip for the zero-based page of 100.
            int skipRecord = page * 100;
            // Same ordering rule as the other paged methods.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            // Escaped so the text matches literally inside any of the six fields.
            condition = EscapePattern(condition);
            // Searches the whole collection with no date or MAC filter, and reports no total.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(Query.Or(Query<EgsLogEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Result, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Operator, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CardNumber, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.AccessType, new BsonRegularExpression(condition, "i")))).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
            
            // Null when this page has no matches.
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 获取所有记录
        /// </summary>
        /// <returns></returns>
        public List<EgsLogEntity> GetLogs()
        {
            // Reads the whole collection unpaged, newest first, so every document is loaded and
            // bound in one call.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Collection.FindAll().SetSortOrder(SortBy.Descending("CreateTime"));
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 获取某个MAC的所有记录
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public List<EgsLogEntity> GetLogsByMac(string mac)
        {
            // Every log of one exact MAC, newest first and unpaged.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(Query.EQ("Mac", mac)).SetSortOrder(SortBy.Descending("CreateTime"));
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 获取某个Mac的所有记录,分页
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        public List<EgsLogEntity> GetEgsLogsByMac(string mac, int page, string order, string orderType)
        {
            // Skip for the zero-based page of 100 within a single MAC.
            int skipRecord = page * 100;
            // Same ordering rule as the other paged methods.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            // The MAC must match exactly; only sorting and paging are applied on top.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(Query.EQ("Mac", mac)).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        /// <summary>
        /// 某个Mac查询,分页
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="page"></param>
        /// <param name="condition"></param>
        /// <param name="order"></param>
        /// <param name="orderType"></param>
        /// <returns></returns>
        public List<EgsLogEntity> SearchEgsLogsByMac(string mac, int page, string condition, string order, string orderType)
        {
            // Skip for the zero-based page of 100.
            int skipRecord = page * 100;
            // Same ordering rule as the other paged methods.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime"); //默认按生成日期排序.
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortBy = SortBy.Descending(order);
                else
                    sortBy = SortBy.Ascending(order);
            }

            // Escaped text, matched case-insensitively.
            condition = EscapePattern(condition);
            // The MAC must match exactly, and the text must appear in CreateTime, Result, Operator
            // or CardNumber. Mac and AccessType are not searched, matching CountEgsLogsByMac.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(Query.And(Query.EQ("Mac", mac),
                Query.Or(Query<EgsLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Result, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.Operator, new BsonRegularExpression(condition, "i"))
                , Query<EgsLogEntity>.Matches(x => x.CardNumber, new BsonRegularExpression(condition, "i"))))
                ).SetSortOrder(sortBy).SetLimit(100).SetSkip(skipRecord);
            // Null when this page has no matches.
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }

        #region "根据Mac,createTime查询"
        /// <summary>
        /// 获取某个MAC，根据createTime查询
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public EgsLogEntity GetLog(string mac, string createTime)
        {
            // Both MAC and CreateTime must match exactly, as strings.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(Query.And(Query.EQ("Mac", mac), Query.EQ("CreateTime", createTime))).SetSortOrder(SortBy.Descending("CreateTime"));
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                // When several documents share that MAC and time, only the first one returned is
                // used.
                EgsLogEntity model = egsLogList[0];
                // Bind takes a list, so the single entity is wrapped in a one-element list to
                // receive device and card data.
                this.Bind(new List<EgsLogEntity>() { model });
                return model;
            }
            return null;
        }
        #endregion

        #region "根據cardId查詢"
        /// <summary>
        /// 按照卡号查询日志
        /// </summary>
        /// <param name="cardId"></param>
        /// <returns></returns>
        public List<EgsLogEntity> GetLogsByCardId(string cardId)
        {
            // Exact card number match, unsorted and unpaged.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Find(Query.EQ("CardNumber", cardId));
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }
        #endregion

        #region "根據cardId查詢"
        /// <summary>
        /// 按照卡号查询日志
        /// </summary>
        /// <param name="cardId"></param>
        /// <returns></returns>
        public List<EgsLogEntity> SearchLogsByCardId(string cardId)
        {
            // Escaped regex without options, so it finds logs whose CardNumber contains cardId as
            // a case-sensitive substring. A null cardId makes Regex.Escape throw.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Collection.Find(Query.Matches("CardNumber", BsonRegularExpression.Create(new Regex(Regex.Escape(cardId)))));
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }
        #endregion

        #region "根據Mac查詢"
        /// <summary>
        /// 按照Mac查询日志
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public List<EgsLogEntity> SearchLogsByMac(string mac)
        {
            // Same substring match as SearchLogsByCardId, applied to Mac; case-sensitive, and null
            // throws.
            MongoCursor<EgsLogEntity> resultCursor = _repository.Collection.Find(Query.Matches("Mac", BsonRegularExpression.Create(new Regex(Regex.Escape(mac)))));
            if (resultCursor != null && resultCursor.Count() > 0)
            {
                List<EgsLogEntity> egsLogList = resultCursor.ToList<EgsLogEntity>();
                this.Bind(egsLogList);
                return egsLogList;
            }
            return null;
        }
        #endregion

        #region "内部方法"
        /// <summary>
        /// 绑定MAC、卡片信息
        /// </summary>
        /// <param name="egsLogList"></param>
        private void Bind(List<EgsLogEntity> egsLogList)
        {
            // Nothing to bind for null or empty lists, which also avoids creating the helpers.
            if (egsLogList == null || egsLogList.Count == 0) return;

            // New helper instances are created on each call; the card helper is scoped to this
            // proxy's OwnerId.
            DeviceUtils deviceUtil = new DeviceUtils();
            CardUtils cardUtil = new CardUtils(this.OwnerId);

            // Device data is bound first, then card data, on the same list that the caller goes on
            // to return.
            deviceUtil.BindEgsLogDeviceInfo(egsLogList);
            cardUtil.BindEgsLogCardInfo(egsLogList);
        }

        /// <summary>
        /// Wraps Regex.Escape so every free-text search matches literally. A null input returns
        /// null instead of throwing.
        /// </summary>
        private static string EscapePattern(string text)
        {
            return text == null ? null : Regex.Escape(text);
        }
        #endregion
    }
}
