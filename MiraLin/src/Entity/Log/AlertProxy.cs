/*
 * Reads, writes and deletes alert records in a MongoDB collection through one repository built on
 * the base class's collection name. Searches use the legacy driver's Query builders. Date, MAC and
 * free-text filters are escaped by EscapePattern and matched as case-insensitive substrings, while
 * MAC lookups and deletes compare exact values. GetSearchQuery turns form-style strings into a
 * filter list, which GetAlerts, SearchAlerts and CountAlert extend with their own clauses before
 * ANDing them. Paged reads take a zero-based page, and every list-returning read except
 * GetRingingAlert gives null when the filter matches nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MiraLin.Utils;

namespace MiraLin.Entity.Log
{
    public class AlertProxy : MongoProxy
    {

        /// <summary>
        /// Single repository bound to the alert collection; every method in this class goes through
        /// it, either directly or through its Collection.
        /// </summary>
        MongoRepository<AlertEntity> _repository = null;

        public AlertProxy(string ownerId)
            : base(AlertEntity.CollectionName, ownerId)
        {
            // CollectionName is read after the base constructor has run, so the repository targets
            // whatever name the base class exposes once it has been built from
            // AlertEntity.CollectionName and the owner id.
            _repository = new MongoRepository<AlertEntity>(CollectionName);
        }        

        public void AddAlerts(List<AlertEntity> alertList)
        {
            // One batch insert for the whole list rather than one call per alert.
            _repository.Collection.InsertBatch(alertList);
        }

        public void DeleteAlerts(List<string> ids)
        {
            // All ids are converted before anything is removed, so a malformed id makes the
            // ObjectId constructor throw and nothing is deleted.
            List<ObjectId> idList = new List<ObjectId>();
            
            foreach (string id in ids)
            {
                idList.Add(new ObjectId(id));
            }

            // A single $in query removes every listed alert in one call; ids with no matching
            // document are simply not matched.
            IMongoQuery q = Query<AlertEntity>.In(x => x.Id, idList);
            _repository.Collection.Remove(q);
        }

        /// <summary>
        /// 按MAC删除告警信息
        /// </summary>
        /// <param name="mac"></param>
        public void DeleteAlertByMac(string mac)
        {
            // A null or blank MAC returns without a database call; otherwise the untrimmed value
            // is compared exactly, so " AB" would not match "AB".
            if (mac == null || mac.Trim().Length==0) return;            
            _repository.Collection.Remove(Query.EQ("Mac", mac));
        }

        /// <summary>
        /// 按MACS删除告警信息
        /// </summary>
        /// <param name="macs"></param>
        public void DeleteAlertByMacs(List<string> macs)
        {
            // Returns early on null or empty input; otherwise the MACs go into a BsonArray for an
            // exact-value $in match on Mac.
            if (macs == null || macs.Count==0) return;

            BsonArray macArray = new BsonArray();
            macArray.AddRange(macs.ToArray());
            _repository.Collection.Remove(Query.In("Mac", macArray));
        }
       
        /// <summary>
        /// 清空名下所有日志记录
        /// </summary>
        public void Clear()
        {
            // Removes every document in the repository's collection, with no filter.
            _repository.Collection.RemoveAll();
        }

        public List<AlertEntity> GetOverdueAlerts(int page, string startTime, string endTime)
        {
            // Fixed page size of 100: page 2 skips 200 documents and returns documents 201 to 300.
            int skip = page * 100;

            // Half-open window, CreateTime >= startTime and < endTime, compared as strings, so the
            // bounds must use the same text format as CreateTime for the order to be
            // chronological.
            MongoCursor<AlertEntity> cursor = _repository.Find(Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime)))
                .SetLimit(100).SetSkip(skip);

            // Count() counts all matches and ignores skip and limit, so a page past the end yields
            // an empty list rather than null.
            if (cursor != null && cursor.Count() > 0)
            {
                List<AlertEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }

        public List<AlertEntity> GetAlertsByType(WarnType type, string today)
        {
            // The escaped day string is matched literally as a case-insensitive substring of
            // CreateTime, and results come newest first with no paging.
            today = EscapePattern(today);
            MongoCursor<AlertEntity> cursor = _repository.Find(Query.And(Query.EQ("Type", type),
                Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(today, "i"))
                ))
                .SetSortOrder(SortBy.Descending("CreateTime"));

            if (cursor != null && cursor.Count() > 0)
            {
                List<AlertEntity> list = cursor.ToList();
                return list;
            }

            return null;
        }

        /// <summary>
        /// 根据类型查询连接告警信息
        /// </summary>
        /// <param name="type">类型</param>
        /// <param name="clear">清除</param>
        /// <returns></returns>
        public List<AlertEntity> GetAlertsByType(WarnType type,string today, bool clear)
        {
            // Same query as the two-argument overload plus an IsClear match, so callers can pick
            // cleared or uncleared alerts.
            today = EscapePattern(today);
            MongoCursor<AlertEntity> cursor = _repository.Find(Query.And(
                Query.EQ("IsClear",clear),
                Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(today, "i")),
                Query.EQ("Type", type)
                ))
                .SetSortOrder(SortBy.Descending("CreateTime"));

            if (cursor != null && cursor.Count() > 0)
            {
                List<AlertEntity> list = cursor.ToList();
                return list;
            }

            return null;            
        }

        public List<AlertEntity> GetAlertsByPage(int page, int limit)
        {
            // Page 3 with limit 20 skips 60 and returns at most 20 documents from the unfiltered
            // collection.
            int skip = page * limit;
          
            MongoCursor<AlertEntity> cursor = _repository.Collection.FindAll().SetLimit(limit).SetSkip(skip);

            // Size() honours skip and limit, so a page past the end returns null.
            if (cursor != null && cursor.Size() > 0)
            {
                List<AlertEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }

        public List<AlertEntity> GetAlerts(int page, string order, string orderType, string sDate, string mac,List<IMongoQuery> queryList)
        {
            // Escaping makes characters such as '.' or '*' match literally when the regexes below
            // test CreateTime and Mac as case-insensitive substrings.
            sDate = EscapePattern(sDate);
            mac = EscapePattern(mac);
            int skip = page * 100;

            IMongoSortBy sort = SortBy.Descending("CreateTime");
            // A non-blank order names the sort field verbatim, and only the exact text "desc"
            // sorts descending. Any other orderType, null included, sorts ascending, and a blank
            // order keeps newest CreateTime first.
            if (!String.IsNullOrEmpty(order) && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }

            // The caller's list is extended in place, not copied, so after the call it also holds
            // the date and MAC clauses added below.
            if (queryList == null)
                queryList = new List<IMongoQuery>();

            queryList.Add(Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(sDate, "i")));
            queryList.Add(Query<AlertEntity>.Matches(x => x.Mac, new BsonRegularExpression(mac, "i")));

            // All clauses are ANDed. Size() below honours skip and the limit of 100, so an empty
            // page returns null.
            MongoCursor<AlertEntity> cursor = _repository.Find(Query.And(queryList))
                .SetSortOrder(sort)
                .SetLimit(100).SetSkip(skip);

            if (cursor != null && cursor.Size() > 0)
            {
                List<AlertEntity> list = cursor.ToList();
                return list;
            }

            return null;
        }

        /// <summary>
        /// 指定MAC地址获取告警信息
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public List<AlertEntity> GetAlertsByMac(string mac,int skip,int limit)
        {            
            // Exact, case-sensitive MAC match, unlike the substring search in GetAlerts; skip and
            // limit are raw document counts, not a page number.
            MongoCursor<AlertEntity> cursor = _repository.Find(Query.EQ("Mac", mac))
                .SetSortOrder(SortBy.Descending("CreateTime")).SetLimit(limit).SetSkip(skip);

            if (cursor != null && cursor.Count() > 0)
            {
                List<AlertEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }

        /// <summary>
        /// 指定MAC地址获取告警信息
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public List<AlertEntity> GetAlertsByMac(string mac)
        {            
            // Unpaged variant that returns every alert for the MAC, newest first.
            MongoCursor<AlertEntity> cursor = _repository.Find(Query.EQ("Mac", mac))
                .SetSortOrder(SortBy.Descending("CreateTime"));

            if (cursor != null && cursor.Count() > 0)
            {
                List<AlertEntity> list = cursor.ToList();

                return list;
            }

            return null;
        }


        public AlertEntity GetAlert(string id)
        {
            // id must parse as an ObjectId or the constructor throws; the first matching document
            // is returned, or null if there is none.
            IMongoQuery q = Query<AlertEntity>.EQ(em => em.Id, new ObjectId(id));
            MongoCursor<AlertEntity> cursor = _repository.Find(q);

            if (cursor != null && cursor.Count() > 0)
            {
                List<AlertEntity> list = cursor.ToList();

                return list[0];
            }

            return null;
        }

        public void UpdateAlerts(List<AlertEntity> alertList)
        {
            // Each entity is saved with its own repository call, so the saves are not applied as
            // one batch.
            foreach (AlertEntity a in alertList)
            {
                _repository.Save(a);
            }
        }

        public List<AlertEntity> GetRingingAlert(string mac, WarnType type)
        {
            // A blank MAC returns null without a query; otherwise only uncleared alerts of this
            // type for that exact MAC are read, newest first.
            if (mac == null || mac.Trim().Length == 0) return null;

            MongoCursor<AlertEntity> cursor = _repository
                .Find(Query.And(Query.EQ("Mac", mac), Query.EQ("IsClear", false),Query.EQ("Type",type)))
                .SetSortOrder(SortBy.Descending("CreateTime"));
            
            List<AlertEntity> list = GlobalUtils.CursorToList(cursor);

            return list;
        }

        public long CountRingingAlert(string sDate)
        {
            // Counts uncleared alerts whose CreateTime contains the escaped sDate as a
            // case-insensitive substring.
            sDate = EscapePattern(sDate);
            MongoCursor<AlertEntity> cursor = _repository
               .Find(Query.And(Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(sDate, "i")), Query.EQ("IsClear", false)))
               .SetSortOrder(SortBy.Descending("CreateTime"));

            if (cursor != null)
                return cursor.Count();

            return 0;
        }

        public long CountAlert(string condition, string sDate, string mac, List<IMongoQuery> queryList)
        {
            condition = EscapePattern(condition);
            sDate = EscapePattern(sDate);
            mac = EscapePattern(mac);
            // When all three strings are empty and there are no extra clauses, the whole
            // collection count is returned without building a query.
            if (condition == String.Empty && sDate == String.Empty && mac == String.Empty && (queryList == null || queryList.Count==0))                
                return _repository.CollectionCount();                

            IMongoQuery query1 = Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(sDate, "i"));
            IMongoQuery query2 = Query<AlertEntity>.Matches(x => x.Mac, new BsonRegularExpression(mac, "i"));
            // The free-text condition matches when it occurs literally, ignoring case, in
            // CreateTime, Remark or Mac; this OR is then ANDed with the date and MAC clauses.
            IMongoQuery orQuery = Query.Or(Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                Query<AlertEntity>.Matches(x => x.Remark, new BsonRegularExpression(condition, "i")),
                Query<AlertEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i")));

            
            if (queryList == null)
                queryList = new List<IMongoQuery>();

            // These are the same three clauses SearchAlerts adds, so for equal arguments this
            // count covers the set that SearchAlerts pages through. The caller's list is modified
            // in place.
            queryList.Add(query1);
            queryList.Add(query2);
            queryList.Add(orQuery);

            MongoCursor<AlertEntity> cursor = _repository.Collection.Find(Query.And(queryList));

            if (cursor != null)
                return cursor.Count();
            
            return 0;
        }


        /// <summary>
        /// Sets one field on each id. BsonValue.Create(value) is tried first; if that throws, value is cast
        /// to bool and written as a plain boolean. Any other failure is swallowed, so bad ids or
        /// values are skipped silently.
        /// </summary>
        public void UpdateAlerts(List<string> ids, string name, object value)
        {
            foreach (string id in ids)
            {
                try
                {
                    // An id that is not a valid ObjectId also throws here, so it goes through the
                    // fallback, throws again there and is dropped.
                    _repository.Update(Query<AlertEntity>.EQ(x => x.Id, new ObjectId(id)), Update.Set(name, BsonValue.Create(value)));
                }
                catch
                {
                    try
                    {
                        // The cast succeeds only when value is a boxed bool; anything else throws
                        // InvalidCastException into the empty catch.
                        bool b = (bool)value;
                        _repository.Update(Query<AlertEntity>.EQ(x => x.Id, new ObjectId(id)), Update.Set(name, b));
                    }
                    catch
                    {
                    }
                }
            }
        }

        public List<AlertEntity> SearchAlerts(int page, string condition, string order, string orderType, string sDate, string mac, List<IMongoQuery> queryList)
        {
            // Uses the same escaping, sort rule and in-place extension of queryList as GetAlerts,
            // plus the free-text OR over CreateTime, Remark and Mac that CountAlert uses.
            condition = EscapePattern(condition);
            sDate = EscapePattern(sDate);
            mac = EscapePattern(mac);
            int skip = page * 100;

            IMongoSortBy sort = SortBy.Descending("CreateTime");
            if (!String.IsNullOrEmpty(order) && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);
                else
                    sort = SortBy.Ascending(order);
            }
            
            if (queryList == null)
                queryList = new List<IMongoQuery>();

            IMongoQuery query1 = Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(sDate, "i"));
            IMongoQuery query2 = Query<AlertEntity>.Matches(x => x.Mac, new BsonRegularExpression(mac, "i"));
            IMongoQuery orQuery = Query.Or(Query<AlertEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                Query<AlertEntity>.Matches(x => x.Remark, new BsonRegularExpression(condition, "i")),
                Query<AlertEntity>.Matches(x => x.Mac, new BsonRegularExpression(condition, "i")));
            queryList.Add(query1);
            queryList.Add(query2);
            queryList.Add(orQuery);

            MongoCursor<AlertEntity> cursor = _repository.Find(Query.And(queryList))
                .SetSortOrder(sort)
                .SetLimit(100).SetSkip(skip);

            // Size() honours the 100 limit and the skip, so a page past the last match returns
            // null.
            if (cursor != null && cursor.Size() > 0)
            {
                List<AlertEntity> list = cursor.ToList();
                return list;
            }

            return null;
        }

        public List<IMongoQuery> GetSearchQuery(string warnTypeStr, string alertLevelStr, string isClearStr, string startTime, string endTime)
        {
            // A clause is added only when its input parses, so a null or unparsable filter is left
            // out instead of matching nothing.
            List<IMongoQuery> queryList = new List<IMongoQuery>();
            
            WarnType type;
            // Enum.TryParse accepts case-sensitive member names or numeric text, including numbers
            // that no member defines.
            if (warnTypeStr != null && Enum.TryParse<WarnType>(warnTypeStr, out type))
            {
                queryList.Add(Query.EQ("Type", type));
            }

            AlertLevel level;
            if (alertLevelStr != null && Enum.TryParse<AlertLevel>(alertLevelStr, out level))
            {
                queryList.Add(Query.EQ("Level", level));
            }

            bool isClear;
            // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
            // whitespace ignored.
            if (isClearStr != null && bool.TryParse(isClearStr, out isClear))
            {
                queryList.Add(Query.EQ("IsClear", isClear));
            }

            // Both bounds here are inclusive (>= and <=), unlike the half-open window in
            // GetOverdueAlerts; the untrimmed text is what gets compared.
            if (startTime != null && startTime.Trim() != String.Empty)
            {
                queryList.Add(Query.GTE("CreateTime",startTime));
            }

            if (endTime != null && endTime.Trim() != String.Empty)
            {
                queryList.Add(Query.LTE("CreateTime", endTime));
            }

            return queryList;
        }

        private static string EscapePattern(string text)
        {
            // Null passes through unchanged; otherwise Regex.Escape backslash-escapes
            // metacharacters, so "a.b" becomes "a\.b" and the dot matches only a literal dot.
            return text == null ? null : Regex.Escape(text);
        }

        public List<AlertEntity> GetAlertsByMacs(List<string> macs)
        {
            BsonArray macList = new BsonArray();
            macList.AddRange(macs.ToArray());
        
            // Returns every alert whose Mac equals any listed value, unsorted and unpaged, or null
            // when none match.
            MongoCursor<AlertEntity> cursor =_repository.Find(Query.In("Mac", macList));                

            if(cursor!=null && cursor.Count()>0)
                return cursor.ToList();

            return null;
        }
    }
}
