/*
 * Reads and writes trace log documents through a Mongo repository: inserts, deletion by id, full
 * clearing, and queries by device Mac, time window, page and log type. CreateTime is compared as a
 * string, so every window and sort relies on the fixed-width format the entity writes. The list
 * readers return null instead of an empty list when nothing matches. Some pass their results to
 * Bind so a device helper can attach device details, while the per-day and by-type queries skip
 * that step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using Newtonsoft.Json;

namespace MiraLin.Entity.Log
{
    public class TraceLogProxy : MongoProxy, Database.ITraceable<TraceLogEntity>
    {
        private MongoRepository<TraceLogEntity> _repository = null;

        public TraceLogProxy(string ownerId)
            : base(TraceLogEntity.CollectionName, ownerId)
        {
            // CollectionName here resolves to the member inherited from MongoProxy, not to
            // TraceLogEntity's static field.
            _repository = new MongoRepository<TraceLogEntity>(CollectionName);
        }

        public void AddLog(TraceLogEntity entity)
        {
            _repository.Collection.Insert(entity);
        }

        public void AddLogs(List<TraceLogEntity> logList)
        {
            _repository.Collection.InsertBatch(logList);
        }

        public void DeleteLogs(List<string> ids)
        {
            // Each id must be a valid ObjectId hex string, and one bad id makes the ObjectId
            // constructor throw before anything is removed. An empty list builds an In query that
            // matches nothing.
            List<ObjectId> objectList = new List<ObjectId>();
            foreach (var item in ids)
            {
                objectList.Add(new ObjectId(item));
            }

            IMongoQuery query = Query<TraceLogEntity>.In(x => x.Id, objectList);
            _repository.Collection.Remove(query);
        }

        public void Clear()
        {
            // Removes every document in this repository's collection, with no filter on owner or
            // Mac.
            _repository.Collection.RemoveAll();
        }

        /// <summary>
        /// 获取日志
        /// </summary>
        /// <returns></returns>
        public List<TraceLogEntity> GetLogs()
        {
            MongoCursor<TraceLogEntity> cursor = _repository.Collection.FindAll().SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TraceLogEntity> trlList = cursor.ToList();
                Bind(trlList);
                return trlList;
            }
            else
                return null;
        }

        public List<TraceLogEntity> GetOverdueTraceLogs(string mac, int page, string startTime,string endTime)
        {
            // Pages hold 100 entries: page 0 skips none, and page 3 skips 300 and returns entries
            // 301 to 400. No sort order is set, so page contents follow the server's natural
            // order.
            int pager = page * 100;
            MongoCursor<TraceLogEntity> cursor = _repository.Find(Query.And(Query.EQ("Mac", mac), Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime))).SetLimit(100).SetSkip(pager);
            
            // Any failure while counting or reading is swallowed and reported as null, the same as
            // an empty result.
            try
            {
                if (cursor != null && cursor.Count() > 0)
                {
                    List<TraceLogEntity> trlList = cursor.ToList();
                    Bind(trlList);
                    return trlList;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// 获取分页日志
        /// </summary>
        /// <returns></returns>
        public List<TraceLogEntity> GetLogs(int page)
        {
            // Same 100-entry paging, applied after the newest-first sort, so page 1 holds the
            // 101st to 200th newest entries.
            int pager = page * 100;
            MongoCursor<TraceLogEntity> cursor = _repository.Collection.FindAll().SetSortOrder(SortBy.Descending("CreateTime")).SetLimit(100).SetSkip(pager);
            if (cursor != null && cursor.Count() > 0)
            {
                List<TraceLogEntity> trlList = cursor.ToList();
                Bind(trlList);
                return trlList;
            }
            else
                return null;
        }

        public List<TraceLogEntity> GetLogsByMac(string mac, string date)
        {
            // The window runs from the parsed value to one day later, exclusive. A date with no
            // time gives midnight to midnight, while a time of 15:30 runs to 15:30 the next day.
            // An unparseable date makes DateTime.Parse throw.
            DateTime day = DateTime.Parse(date);           //先换成时间
            string Sdate = DateTime.Parse(date).ToString("yyyy-MM-dd HH:mm:ss");  //再换成字符串
            string nextDay = day.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            MongoCursor<TraceLogEntity> cursor = _repository.Find(Query.And(Query.EQ("Mac", mac), Query.GTE("CreateTime", Sdate), Query.LT("CreateTime", nextDay))).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TraceLogEntity> trlList = cursor.ToList();
                return trlList;
            }
            else
                return null;
        }

        public List<TraceLogEntity> GetLogByTypes(string mac, string date, List<TraceLogType> typeList)
        {
            DateTime day = DateTime.Parse(date);           //先换成时间
            string Sdate = DateTime.Parse(date).ToString("yyyy-MM-dd HH:mm:ss");  //再换成字符串
            string nextDay = day.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
            // Type values must be members of this array, so an empty typeList matches no document.
            BsonArray array = new BsonArray(typeList);
            MongoCursor<TraceLogEntity> cursor = _repository.Find(Query.And(Query.EQ("Mac", mac), Query.In("Type", array), Query.GTE("CreateTime", Sdate), Query.LT("CreateTime", nextDay))).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TraceLogEntity> trlList = cursor.ToList();
                return trlList;
            }
            else
                return null;
        }

        public TraceLogEntity GetNewestFirstLogByTypes(string mac, string LessthanDate, List<TraceLogType> typeList)
        {
            BsonArray array = new BsonArray(typeList);
            // Matches entries strictly earlier than LessthanDate, newest first. Returns null when
            // nothing matches, and the result is not passed to Bind.
            return _repository.Find(Query.And(Query.EQ("Mac", mac), Query.In("Type", array), Query.LT("CreateTime", LessthanDate))).SetSortOrder(SortBy.Descending("CreateTime")).FirstOrDefault();
        }


        /// <summary>
        /// 获取某机器的日志
        /// </summary>
        /// <returns></returns>
        public List<TraceLogEntity> GetLogsByMac(string mac)
        {
            MongoCursor<TraceLogEntity> cursor = _repository.Find(Query.EQ("Mac", mac)).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TraceLogEntity> trlList = cursor.ToList();
                Bind(trlList);
                return trlList;
            }
            else
                return null;
        }

        public TraceLogEntity GetLog(string mac, string createTime)
        {
            MongoCursor<TraceLogEntity> cursor = _repository.Find(Query.And(Query.EQ("Mac", mac), Query.EQ("CreateTime", createTime))).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TraceLogEntity> trlList = cursor.ToList();
                // Entries logged in the same second share a CreateTime and tie on the sort, so
                // only one is returned, with no set rule for which.
                TraceLogEntity gameInfo = trlList[0];
                Bind(new List<TraceLogEntity>() { gameInfo });
                return gameInfo;
            }
            else
                return null;
        }


        private void Bind(List<TraceLogEntity> egsLogList)
        {
            if (egsLogList == null || egsLogList.Count == 0)
                return;

            Utils.DeviceUtils devDomain = new Utils.DeviceUtils();
            devDomain.BindTraceLogDeviceInfo(egsLogList);
        }


        public List<TraceLogEntity> GetDeviceTraceRecord(string date, string mac)
        {
            // Forwards with the arguments swapped into GetLogsByMac's (mac, date) order, so the
            // per-day window applies and the results are not passed to Bind.
            return GetLogsByMac(mac, date);
        }
    }
}
