/*
 * Stores, deletes and reads call log records through one repository built on the base class's
 * collection name. Per-device reads filter on an exact Mac value, and the search variant adds an
 * escaped, case-insensitive substring test across seven text fields. Paged reads use zero-based
 * pages of 100 and report the full match count through an out parameter, and every list-returning
 * read gives null when nothing matches. GetDeviceTraceRecord turns a date string into a one-day
 * CreateTime window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Database;

namespace MiraLin.Entity.Log
{
    public class CallLogProxy : MongoProxy, ITraceable<CallLogEntity>
    {        
        MongoRepository<CallLogEntity> _repository = null;

        public CallLogProxy(string ownerId)
            : base(CallLogEntity.CollectionName, ownerId)
        {
            _repository = new MongoRepository<CallLogEntity>(CollectionName);
        }

        public void AddLogs(List<CallLogEntity> logList)
        {
            // Null or empty input returns before the batch insert is attempted.
            if (logList == null || logList.Count == 0) return;

            _repository.Collection.InsertBatch(logList);
        }

        public void DeleteLogs(List<string> ids)
        {
            // All ids are converted first, so a malformed ObjectId string throws before any record
            // is removed.
            List<ObjectId> idList = new List<ObjectId>();
            
            foreach (string id in ids)
            {
                idList.Add(new ObjectId(id));
            }
            
            IMongoQuery q = Query<CallLogEntity>.In(x => x.Id, idList);
            _repository.Collection.Remove(q);
        }

        /// <summary>
        /// 清空名下所有日志记录
        /// </summary>
        public void Clear()
        {
            // Removes every document in the collection, with no filter.
            _repository.Collection.RemoveAll();
        }

        public List<CallLogEntity> GetCallLogsByMac(int page, string mac,string order,string orderType,out long total)
        {
            // Page 1 skips 100 records and returns records 101 to 200.
            int skip = page * 100;

            IMongoSortBy sort = SortBy.Descending("CreateTime");
            // A blank order sorts newest CreateTime first. Otherwise only "desc" sorts descending,
            // and any other orderType sorts ascending on the named field.
            if (!String.IsNullOrEmpty(order) && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }

            MongoCursor<CallLogEntity> cursor = _repository.Find(Query.EQ("Mac", mac)).SetSortOrder(sort)                
                .SetLimit(100).SetSkip(skip);

            // The out parameter must be set on every path, so it is 0 when null is returned.
            total = 0;
            
            if (cursor != null && cursor.Count() > 0)
            {
                // Count() ignores skip and limit, so total is the number of all records for this
                // MAC, which the caller can use to work out the page count.
                total = cursor.Count();
                List<CallLogEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }

        public List<CallLogEntity> SearchCallLogsByMac(int page,string mac, string condition, string order, string orderType, out long total)
        {
            int skip = page * 100;
            
            IMongoSortBy sort = SortBy.Descending("CreateTime");
            if (!String.IsNullOrEmpty(order) && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }

            MongoCursor<CallLogEntity> cursor = null;

            // A blank condition falls back to the plain MAC filter, giving the same result as
            // GetCallLogsByMac.
            if (condition == null || condition.Trim().Length == 0)
            {
                cursor = _repository.Find(Query.EQ("Mac", mac)).SetSortOrder(sort)
                .SetLimit(100).SetSkip(skip);
            }           
            else
            {                
                // Escaping makes the condition a literal substring, so "1+2" matches those three
                // characters rather than acting as a regex quantifier. The OR finds it, ignoring
                // case, in any of seven fields and is ANDed with the exact MAC.
                string pattern = Regex.Escape(condition);
                IMongoQuery orQuery = Query.Or(Query<CallLogEntity>.Matches(x => x.LocalNumber, new BsonRegularExpression(pattern, "i")),
                Query<CallLogEntity>.Matches(x => x.LocalDispName, new BsonRegularExpression(pattern, "i")),
                Query<CallLogEntity>.Matches(x => x.RemoteNumber, new BsonRegularExpression(pattern, "i")),
                Query<CallLogEntity>.Matches(x => x.RemoteDispName, new BsonRegularExpression(pattern, "i")),
                Query<CallLogEntity>.Matches(x => x.ContactName, new BsonRegularExpression(pattern, "i")),
                Query<CallLogEntity>.Matches(x => x.CallTime, new BsonRegularExpression(pattern, "i")),
                Query<CallLogEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")));
                
                cursor = _repository.Find(Query.And(Query.EQ("Mac",mac),orQuery)).SetSortOrder(sort)
                .SetLimit(100).SetSkip(skip);
            }

            total = 0;

            if (cursor != null && cursor.Count() > 0)
            {
                // As in GetCallLogsByMac, this counts every match, not just the current page.
                total = cursor.Count();
                List<CallLogEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }

        public List<CallLogEntity> GetOverdueCallLogs(int page, string mac, string startTime, string endTime)
        {
            int skip = page* 100;

            // Half-open CreateTime window for one MAC, compared as strings, unsorted, 100 per
            // page.
            MongoCursor<CallLogEntity> cursor = _repository
                .Find(Query.And(Query.EQ("Mac", mac),Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime)))
                .SetLimit(100).SetSkip(skip);

            if (cursor != null && cursor.Count() > 0)
            {
                List<CallLogEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }

        public List<CallLogEntity> GetDeviceTraceRecord(string date,string mac)
        {
            // DateTime.Parse throws on unparsable text. The window runs from the parsed moment to
            // the same moment a day later, formatted as yyyy-MM-dd HH:mm:ss for string comparison,
            // so an input with time 08:00 covers 08:00 to 08:00 the next day.
            DateTime bdt = DateTime.Parse(date);
            string sDate = bdt.ToString("yyyy-MM-dd HH:mm:ss");
            string eDate = bdt.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            MongoCursor<CallLogEntity> cursor = _repository
                .Find(Query.And(Query.EQ("Mac", mac), Query.GTE("CreateTime", sDate), Query.LT("CreateTime", eDate)))
                .SetSortOrder(SortBy.Descending("CreateTime"));

            if (cursor != null && cursor.Count() > 0)
            {
                List<CallLogEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }
        
    }
}
