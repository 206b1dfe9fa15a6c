/*
 * Manages per-owner alert notification settings in the alertnotify collection through one
 * repository created in the constructor. Adding replaces whatever an owner already had, updating
 * saves entities one at a time, and deleting takes ObjectId strings. Lookups return null rather
 * than an empty result when nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace MiraLin.Entity.Log
{
    public class AlertNotifyProxy
    {
        private MongoRepository<AlertNotifyEntity> _repository = null;

        public AlertNotifyProxy()
        {
            _repository = new MongoRepository<AlertNotifyEntity>(AlertNotifyEntity.CollectionName);
        }
        /// <summary>
        /// 添加告警通知列表
        /// </summary>
        /// <param name="notifyList"></param>
        public void AddAlertNotify(List<AlertNotifyEntity> notifyList)
        {
            // Documents for every owner id in the list are removed first and the list is then
            // inserted, so each listed owner ends up with only the new entries. An owner listed
            // twice gets two documents, and a null list throws at the foreach.
            List<String> ownerIds = new List<String>();
            foreach(var notify in notifyList)
            {
                ownerIds.Add(notify.OwnerId);
            }
            _repository.Collection.Remove(Query.In("OwnerId", ownerIds.ConvertAll<BsonValue>(x => x)));
            _repository.Collection.InsertBatch(notifyList);
        }

        /// <summary>
        /// 指定人员Id获取通知信息
        /// </summary>
        /// <param name="ownerId">人员Id</param>
        /// <returns>通知信息；若无，返回Null</returns>
        public AlertNotifyEntity GetAlertNotifyByOwnerId(string ownerId)
        {
            MongoCursor<AlertNotifyEntity> notifyList = _repository.Find(Query.EQ("OwnerId", ownerId));
            if (notifyList != null && notifyList.Count() > 0)
            {
                List<AlertNotifyEntity> notify = notifyList.ToList();
                // If an owner has several documents, the first one the server returns is used.
                return notify[0];
            }
            else return null; //没查到
        }
        /// <summary>
        /// 批量删除指定通知信息
        /// </summary>
        /// <param name="ids"></param>
        public void DeleteAlertNotify(List<string> ids)
        {
            List<ObjectId> list = new List<ObjectId>();
            foreach (var id in ids)
            {
                // An invalid ObjectId string throws before Remove runs, so nothing is deleted.
                list.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<AlertNotifyEntity>.In(x => x.Id, list);

            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// 更新告警通知
        /// </summary>
        /// <param name="notifyList">告警通知信息列表</param>
        public void UpdateAlertNotifys(List<AlertNotifyEntity> notifyList)
        {
            foreach (AlertNotifyEntity notify in notifyList)
            {
                // Each Save is a separate write; if one throws, the entities saved before it stay
                // saved.
                _repository.Save(notify);
            }
        }


        /// <summary>
        /// 获取告警通知信息
        /// </summary>
        /// <returns>告警通知信息</returns>
        public List<AlertNotifyEntity> GetAlertNotifys()
        {
            var notifyList = _repository.Collection.FindAll();
            if (notifyList != null && notifyList.Count() > 0)
            {
                List<AlertNotifyEntity> notify = notifyList.ToList();
                return notify;
            }
            else return null; //没查到
        }
    }
}
