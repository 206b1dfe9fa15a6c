/*
 * Stores and reads action event records in the collection named by
 * ActionEventEntity.CollectionName, and implements Database.ITraceable for that type. Events are
 * added in one batch insert, fetched singly by string id, removed by a list of ids, or listed per
 * device and day. Null or empty arguments return early without touching the database, and lookups
 * return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

using System.Web;
namespace MiraLin.Entity.ActionEvent
{
    public class ActionEventProxy : Database.ITraceable<ActionEventEntity>
    {
        private MongoRepository<ActionEventEntity> _repository = null;

        public ActionEventProxy()
        {
            _repository = new MongoRepository<ActionEventEntity>(ActionEventEntity.CollectionName);
        }


        /// <summary>
        /// 添加方法
        /// </summary>
        public void AddActionEvents(List<ActionEventEntity> actionEventList)
        {
            if (actionEventList == null || actionEventList.Count == 0)
                return;
            // The whole list is sent in a single batch insert rather than one insert per event.
            _repository.Collection.InsertBatch(actionEventList);
        }

        /// <summary>
        /// 通过ID
        /// </summary>
        public ActionEventEntity GetActionEventById(string id)
        {
            // A blank id returns null, while a non-blank string that is not a valid ObjectId makes
            // the constructor throw.
            if (id == null || id.Trim().Length == 0)
                return null;

            IMongoQuery query = Query<ActionEventEntity>.EQ(x => x.Id, new ObjectId(id));

            var cursor = _repository.Find(query);
            if (cursor != null && cursor.Count() > 0)
            {
                List<ActionEventEntity> temp = cursor.ToList<ActionEventEntity>();

                return temp[0];
            }

            return null;
        }

        /// <summary>
        /// 删除方法
        /// </summary>
        public void RemoveActionEvents(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
                return;
            List<ObjectId> id_list = new List<ObjectId>();
            foreach (string id in ids)
            {
                id_list.Add(new ObjectId(id));
            }

            IMongoQuery imq = Query<ActionEventEntity>.In(x => x.Id, id_list);
            this._repository.Collection.Remove(imq);
        }

        /// <summary>
        /// 通过Mac和日期
        /// </summary>
        public List<ActionEventEntity> GetDeviceTraceRecord(string date,string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;

            // The day runs from the parsed moment, which is midnight for a bare day, to 24 hours
            // later with the end excluded, compared as "yyyy-MM-dd HH:mm:ss" text. Records for the
            // Mac come newest first.
            DateTime nextDate = DateTime.Parse(date);
            string dateStr = DateTime.Parse(date).ToString("yyyy-MM-dd HH:mm:ss");

            string nextDateStr = nextDate.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");

            var cursor = _repository.Find(Query.And(Query.EQ("Mac", mac), Query.GTE("CreateTime", dateStr), Query.LT("CreateTime", nextDateStr))).SetSortOrder(SortBy.Descending("CreateTime"));
            if (cursor != null && cursor.Count() > 0)
            {
                List<ActionEventEntity> temp = cursor.ToList<ActionEventEntity>();
                
                return temp;
            }

            return null;
        }

    }
}
