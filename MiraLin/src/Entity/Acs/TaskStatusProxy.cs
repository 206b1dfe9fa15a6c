/*
 * Keeps ACS task status records in the collection named by TaskStatusEntity.CollectionName, with
 * insert, save, removal by id and several queries. Day and period queries compare CreateTime as
 * text in the "yyyy-MM-dd HH:mm:ss" form, whose fixed width keeps string order in time order.
 * Lookup by key returns the newest record for that key across all owners. Each query returns null
 * when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

using System.Web;
namespace MiraLin.Entity.Acs
{
    public class TaskStatusProxy
    {
        private MongoRepository<TaskStatusEntity> _repository = null;

        public TaskStatusProxy()
        {
            _repository = new MongoRepository<TaskStatusEntity>(TaskStatusEntity.CollectionName);
        }


        /// <summary>
        /// 添加方法
        /// </summary>
        public void AddStatus(TaskStatusEntity status)
        {
             _repository.Insert(status);

        }
        /// <summary>
        /// 更新方法
        /// </summary>
        public void UpdateStatus(TaskStatusEntity status)
        {
             _repository.Save(status);
        }

        /// <summary>
        /// 删除方法,传参为进程表的ID数组
        /// </summary>
        public void DeleteStatuses(List<string> ids)
        {
            List<ObjectId> id_list = new List<ObjectId>();
            foreach (string id in ids)
            {
                // A malformed id string makes the ObjectId constructor throw, so nothing is
                // removed.
                id_list.Add(new ObjectId(id));
            }

            IMongoQuery imq = Query<TaskStatusEntity>.In(x => x.Id, id_list);
            this._repository.Collection.Remove(imq);
        }

        /// <summary>
        /// 获取某一天接收到的进程列表
        /// </summary>
        public List<TaskStatusEntity> GetStatusList(string ownerId, string date)
        {
            // The range starts at the parsed moment, which is midnight for a bare day, and ends 24
            // hours later, excluding the end. Newest records come first.
            DateTime today = DateTime.Parse(date);

            string dateStr = DateTime.Parse(date).ToString("yyyy-MM-dd HH:mm:ss");

            string tomorrowStr = today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            IMongoSortBy sort = SortBy.Descending("CreateTime");

            var cursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), Query.GTE("CreateTime", dateStr), Query.LT("CreateTime", tomorrowStr))).SetSortOrder(sort);
            if (cursor != null && cursor.Count() > 0)
            {
                List<TaskStatusEntity> temp = cursor.ToList<TaskStatusEntity>();

                return temp;
            }
            return null;
        }
        /// <summary>
        /// 获取某一特定的进程
        /// </summary>
        public TaskStatusEntity GetStatusByKey(string key)
        {
            // Results are sorted newest first, so the record returned is the latest one with this
            // Key, regardless of OwnerId.
            var cursor = _repository.Find(Query.EQ("Key", key)).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TaskStatusEntity> temp = cursor.ToList<TaskStatusEntity>();

                return temp[0];
            }
            return null;
        }
        /// <summary>
        /// 获取某一特定的进程
        /// </summary>
        public TaskStatusEntity GetStatus(string id)
        {
            // The string id is turned into an ObjectId, so a malformed id throws rather than
            // returning null.
            var cursor = _repository.Find(Query<TaskStatusEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TaskStatusEntity> temp = cursor.ToList<TaskStatusEntity>();

                return temp[0];
            }
            return null;
        }
        /// <summary>
        /// 获取某时间段中的进程，根据时间分页
        /// </summary>
        /// <param name="page">分页数</param>
        public List<TaskStatusEntity> GetOverdueTaskStatus(string ownerId, int page, string startTime, string endTime)
        {
            // Pages are fixed at 100 records and start at zero, so page 1 skips 100. startTime is
            // included and endTime excluded.
            int offset = page * 100;

            MongoCursor<TaskStatusEntity> cursor = null;
            IMongoQuery imq = Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime));
            // A null or blank ownerId drops the owner filter and pages across all owners.
            if (ownerId == null || ownerId.Trim().Length == 0)
            {

                cursor = _repository.Find(imq).SetSkip(offset).SetLimit(100);
            }
            else
            {
                cursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), imq)).SetSkip(offset).SetLimit(100);
            }
            if (cursor != null)
            {
                List<TaskStatusEntity> temp = cursor.ToList<TaskStatusEntity>();
                // A page past the last match gives an empty list, which is reported as null.
                if (temp != null && temp.Count > 0)
                    return temp;
            }
            return null;
        }
    }


     




}
