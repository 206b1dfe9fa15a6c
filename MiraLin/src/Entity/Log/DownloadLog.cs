/*
 * Records download attempts per device MAC, with a request id, result, response time and
 * completion flag, and reads them back by time window, by MAC or by request id. DownloadLogProxy
 * writes and deletes through a MongoRepository. Its lookups by MAC and by request id sort by
 * CreateTime descending, so the newest entry comes first. Reads return null, not an empty list,
 * when no document matches.
 */
using System;using System.Collections.Generic;using MongoDB.Bson;using MiraLin.Data;using MongoDB.Driver;using MongoDB.Driver.Builders;using System.Linq;
namespace MiraLin.Entity.Log
{
    public class DownloadLogEntity : MongoEntity
    {
        public string OwnerId { get; set; }public string CreateTime { get; set; }public string Mac { get; set; }
        public string logId { get; set; }public string Result { get; set; }
        public string ResponseTime { get; set; }
        public string RequestId { get; set; }
        public bool Completed { get; set; }
        public DownloadLogEntity() { }
        public static string CollectionName = "downloadlog";public string IdString { get{ return Id.ToString(); } }
    }
}
namespace MiraLin.Entity.Log
{
    public class DownloadLogProxy : MongoProxy
    {
        private MongoRepository<DownloadLogEntity> _repository = null;
        public DownloadLogProxy(string ownerId) : base(DownloadLogEntity.CollectionName, ownerId) { _repository = new MongoRepository<DownloadLogEntity>(CollectionName); }
        public void AddDownloadLogs(List<DownloadLogEntity> logList)
        {
            _repository.Collection.InsertBatch(logList);
        }
        public void UpdateDownloadLog(DownloadLogEntity log)
        {
            _repository.Save(log);
        }
        public void DeleteDownloadLogs(List<string> ids)
        {
            // A null list throws, and so does any id that is not a 24-digit hex ObjectId string,
            // before the remove runs.
            List<ObjectId> reqIds = new List<ObjectId>();
            foreach (string id in ids)
            {
                reqIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<DownloadLogEntity>.In(x => x.Id, reqIds);
            _repository.Collection.Remove(query);
        }
        public void Clear()
        {
            // Removes every document in the collection.
            _repository.Collection.RemoveAll();
        }
        public List<DownloadLogEntity> GetOverdueDownloadLogs(int page, string startTime, string endTime)
        {
            // page is zero-based with 100 entries per page: page 3 skips 300 and returns entries
            // 301 to 400. The window includes startTime and excludes endTime. The bounds compare
            // as strings, so they order like times only when both sides use the same fixed-width
            // format. Count() ignores skip and limit, so a page past the end returns an empty list
            // rather than null.
            int skip = page * 100;
            MongoCursor<DownloadLogEntity> cursor = _repository.Find(Query.And(
                Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime))).SetLimit(100).SetSkip(skip);
            if (cursor != null && cursor.Count() > 0)
            {
                List<DownloadLogEntity> logList = cursor.ToList();
                return logList;
            }
            return null;
        }
        public List<DownloadLogEntity> GetDownloadLogs()
        {
            MongoCursor<DownloadLogEntity> cursor = _repository.Collection.FindAll();
            if (cursor != null && cursor.Count() > 0)
            {
                List<DownloadLogEntity> logList = cursor.ToList();
                return logList;
            }
            return null;
        }
        public DownloadLogEntity GetDownloadLog(string mac)
        {
            // Several logs can share one MAC; sorting newest first makes the returned entry the
            // latest one by CreateTime.
            MongoCursor<DownloadLogEntity> cursor = _repository.Find(
                Query.EQ("Mac", mac)).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<DownloadLogEntity> manalist = cursor.ToList();
                return manalist[0];
            }
            return null;
        }
        public DownloadLogEntity GetDownloadLogByRequestId(string requestId)
        {
            MongoCursor<DownloadLogEntity> cursor = _repository.Find(
                Query.EQ("RequestId", requestId)).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<DownloadLogEntity> manalist = cursor.ToList();
                return manalist[0];
            }
            return null;
        }
    }
}
