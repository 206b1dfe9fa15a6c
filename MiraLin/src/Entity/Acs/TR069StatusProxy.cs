/*
 * Keeps TR069 status records in the collection named by TR069StatusEntity.CollectionName and
 * answers queries on them. CreateTime is compared as text in the "yyyy-MM-dd HH:mm:ss" form, whose
 * fixed width makes string order follow time order; the day and period queries depend on this.
 * Single-record lookups go by id, by key and exact creation time, or by newest CreateTime for an
 * owner and key. List queries return null instead of an empty list.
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
    public class TR069StatusProxy
    {
        private MongoRepository<TR069StatusEntity> _repository = null;

        public TR069StatusProxy()
        {
            _repository = new MongoRepository<TR069StatusEntity>(TR069StatusEntity.CollectionName);
        }


        /// <summary>
        /// 添加方法
        /// </summary>
        public void AddStatus(TR069StatusEntity status)
        {
            _repository.Insert(status);

        }
        /// <summary>
        /// 更新方法
        /// </summary>
        public void UpdateStatus(TR069StatusEntity status)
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
                // A malformed id string makes the ObjectId constructor throw before the remove is
                // sent.
                id_list.Add(new ObjectId(id));
            }

            IMongoQuery imq = Query<TR069StatusEntity>.In(x => x.Id, id_list);
            this._repository.Collection.Remove(imq);
        }

        /// <summary>
        /// 获取某一天接收到的进程列表
        /// </summary>
        public List<TR069StatusEntity> GetStatusList(string ownerId, string date)
        {
            // The day runs from the parsed moment, which is midnight when only a day is given, up
            // to exactly 24 hours later, with the upper bound excluded. Results come newest first.
            DateTime today = DateTime.Parse(date);

            string dateStr = DateTime.Parse(date).ToString("yyyy-MM-dd HH:mm:ss");

            string tomorrowStr = today.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            IMongoSortBy sort = SortBy.Descending("CreateTime");

            var cursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), Query.GTE("CreateTime", dateStr), Query.LT("CreateTime", tomorrowStr))).SetSortOrder(sort);
            if (cursor != null && cursor.Count() > 0)
            {
                List<TR069StatusEntity> temp = cursor.ToList<TR069StatusEntity>();
                
                return temp;
            }
            return null;
        }
        /// <summary>
        /// 获取某一特定的进程
        /// </summary>
        /// <param name="key">Cpe的Mac</param>
        public TR069StatusEntity GetStatusByKey(string key, string createTime)
        {
            // Both the CreateTime text and the Key must match exactly, so the time string must be
            // in the same format as the stored one.
            var cursor = _repository.Find(Query.And(Query.EQ ("CreateTime",createTime), Query.EQ("Key", key)));
            if (cursor != null && cursor.Count() > 0)
            {
                List<TR069StatusEntity> temp = cursor.ToList<TR069StatusEntity>();

                return temp[0];
            }
            return null;
        }
        /// <summary>
        /// 获取某一特定的进程
        /// </summary>
        public TR069StatusEntity GetStatus(string id)
        {
            // Limited to one record, since each document's _id is unique.
            var cursor = _repository.Find(Query<TR069StatusEntity>.EQ(x => x.Id, new ObjectId(id))).SetLimit(1);
            if (cursor != null && cursor.Count() > 0)
            {
                return cursor.FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// 获取某一特定的进程
        /// </summary>
        public TR069StatusEntity GetNewestStatus(string mac, string ownerId)
        {
            IMongoSortBy sort = SortBy.Descending("CreateTime");

            // Sorting by CreateTime descending with a limit of 1 yields the newest record for this
            // owner whose Key equals the mac argument.
            var cursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), Query.EQ("Key", mac))).SetLimit(1).SetSortOrder(sort);
            if (cursor != null && cursor.Count() > 0)
            {
                return cursor.FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// 获取某时间段中的进程，根据时间分页
        /// </summary>
        /// <param name="page">分页数</param>
        public List<TR069StatusEntity> GetOverdueTr069Status(string ownerId, int page, string startTime, string endTime)
        {
            // Pages are fixed at 100 records and start at zero, so page 2 skips 200. startTime is
            // included and endTime excluded, and both are compared as text against CreateTime.
            int offset = page * 100;

            MongoCursor<TR069StatusEntity> cursor = null;
            IMongoQuery imq = Query.And(Query.GTE("CreateTime", startTime), Query.LT("CreateTime", endTime));
            // A null or blank ownerId searches all owners.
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
                List<TR069StatusEntity> temp = cursor.ToList<TR069StatusEntity>();
                if (temp != null && temp.Count > 0)
                    return temp;
            }
            return null;
        }
    }




}
