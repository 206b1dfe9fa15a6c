/*
 * Stores and queries client activity logs in the activelog collection. Writes insert in batches,
 * save whole documents or delete by id strings. Reads find a cookie's logs that have no start or
 * end time yet, page through all logs or searched logs 100 at a time under a caller-chosen sort,
 * or select logs whose StartTime falls in a time window. Times are strings, so every range filter
 * compares text, which follows time order only for the fixed-width yyyy-MM-dd HH:mm:ss layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Driver.Builders;
using MongoDB.Driver;
using MongoDB.Bson;
using MiraLin.Data;

namespace MiraLin.Entity.Log
{
    public class ActiveLogProxy : MongoProxy
    {
        private MongoRepository<ActiveLogEntity> _repository = null;

        public ActiveLogProxy(string ownerId)
            : base(ActiveLogEntity.CollectionName, ownerId)
        {
            // Uses the CollectionName member inherited from MongoProxy; the base constructor above
            // runs before this line.
            _repository = new MongoRepository<ActiveLogEntity>(CollectionName);
        }

        /// <summary>
        /// 添加接口日志列表
        /// </summary>
        /// <param name="logList">日志列表</param>
        public void AddLogs(List<ActiveLogEntity> logList)
        {
            // Null or empty input returns without touching the database.
            if (logList == null || logList.Count == 0) return;
            _repository.Collection.InsertBatch(logList);
        }
        /// <summary>
        /// 更新指定的日志
        /// </summary>
        /// <param name="activeLog">日志信息</param>
        public void UpdateLog(ActiveLogEntity activeLog)
        {
            // Save writes the whole entity, replacing the stored document with the same Id or
            // inserting it when there is none.
            _repository.Collection.Save(activeLog);
        }

        public void DeleteLogs(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return;
            List<ObjectId> list = new List<ObjectId>();
            foreach (var id in ids)
            {
                // An invalid ObjectId string throws here, before Remove, so in that case nothing
                // is deleted.
                list.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<ActiveLogEntity>.In(x => x.Id, list);

            _repository.Collection.Remove(query);

        }

        //清空全部日志
        public void Clear()
        {
            // Removes every document in the collection; no owner or cookie filter is applied.
            _repository.Collection.RemoveAll();
        }

        /// <summary>
        /// 获取指定cookie的未完成统计的日志
        /// </summary>
        /// <param name="cookie"></param>
        /// <returns>未完成统计的日志列表，若无返回null</returns>
        public List<ActiveLogEntity> GetUnintegratedLogs(string cookie)
        {
            // Null, empty or whitespace-only cookies return null without querying.
            if (cookie == null || cookie.Trim().Length == 0) return null;
            // A field compared equal to BSON null matches documents where that field is null or
            // absent. This selects the cookie's logs that have neither a start nor an end time.
            MongoCursor<ActiveLogEntity> logList = _repository.Find(Query.And(new IMongoQuery[]{ Query.EQ("StartTime", BsonNull.Value), 
                                                                                                 Query.EQ("EndTime", BsonNull.Value),
                                                                                                 Query.EQ("Cookie", cookie)}));
            if (logList != null && logList.Count() > 0)
            {
                List<ActiveLogEntity> loglist = logList.ToList();
                return loglist;
            }
            else return null;
        }

        /// <summary>
        /// 获取日志列表
        /// </summary>
        /// <param name="page">按照100 1页存储</param>
        /// <param name="order">按照指定order排序，默认按照开始时间排序</param>
        /// <param name="orderType">desc:降序索引；其他为升序索引</param>
        /// <param name="total">输出参数：查询的日志数量</param>
        /// <returns></returns>
        public List<ActiveLogEntity> GetLogs(int page, string order, string orderType, out long total)
        {
            total = 0;

            // Pages are zero-based and 100 long: page 2 skips 200 documents and returns the 201st
            // to 300th in sort order.
            int start = page * 100;

            // Without a non-blank order the sort is StartTime descending. With one, orderType must
            // be exactly "desc" (case-sensitive) for descending; anything else, null included,
            // sorts ascending.
            IMongoSortBy sort = SortBy.Descending("StartTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }

            var logs = _repository.Collection.FindAll()
                                                  .SetSortOrder(sort)
                                                  .SetLimit(100).SetSkip(start);
            if (logs != null && logs.Count() > 0)
            {
                // The cursor's Count ignores skip and limit, so the check and total both cover the
                // whole collection. With 250 logs, page 3 returns an empty list with total 250,
                // and null comes back only when the collection is empty.
                total = logs.Count();
                return logs.ToList();
            }
            else return null;
        }

        /// <summary>
        /// 搜索日志
        /// </summary>
        /// <param name="page"></param>
        /// <param name="condition"></param>
        /// <param name="order"></param>
        /// <param name="orderType"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public List<ActiveLogEntity> SearchLogs(int page, string condition, string order, string orderType, out long total)
        {
            total = 0;

            int start = page * 100;

            IMongoSortBy sort = SortBy.Descending("StartTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }

            // condition works both as literal text, matched case-insensitively in StartTime or
            // EndTime, and as a string point in time lying between them. That range test compares
            // strings, so it only holds for values in the stored date format.
            string pattern = Regex.Escape(condition);
            var logs = _repository.Find(Query.Or(Query.Matches("StartTime", new BsonRegularExpression(pattern, "i")),
                                                 Query.Matches("EndTime", new BsonRegularExpression(pattern, "i")),
                                                 Query.And(new IMongoQuery[] { Query.LTE("StartTime", condition), 
                                                                     Query.GTE("EndTime", condition) })))
                                                  .SetSortOrder(sort)
                                                  .SetLimit(100).SetSkip(start);
            // As in GetLogs, total counts all matches rather than this page, and null means
            // nothing matched at all.
            if (logs != null && logs.Count() > 0)
            {
                total = logs.Count();
                return logs.ToList();
            }
            else return null;
        }

        /// <summary>
        /// 获取该天的日志列表
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public List<ActiveLogEntity> GetLogsByDate(string date)
        {
            // DateTime.Parse uses the current culture and throws on text it cannot read. A
            // date-only input yields midnight of that day to midnight of the next; an input with a
            // time gives the 24 hours from that moment.
            DateTime dtCur = DateTime.Parse(date);
            string dtStart = dtCur.ToString("yyyy-MM-dd HH:mm:ss");
            string dtEnd = dtCur.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            return GetLogsInTimeSpan(dtStart, dtEnd);
        }

        /// <summary>
        /// 获取指定时间段的日志列表
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public List<ActiveLogEntity> GetLogsInTimeSpan(string startDate, string endDate)
        {
            // Half-open window on StartTime only: a log starting exactly at startDate is included,
            // one starting at endDate is not, and EndTime is ignored.
            var logList = _repository.Find(Query.And(new IMongoQuery[]{
                                                Query.GTE("StartTime", startDate),
                                                Query.LT("StartTime", endDate)})); ;

            if (logList != null && logList.Count() > 0)
            {
                List<ActiveLogEntity> loglist = logList.ToList();
                return loglist;
            }
            else return null;
        }
    }
}
