/*
 * Stores and queries notifications in the notification collection through a MongoRepository that
 * each proxy instance creates. Each list method chooses a sort and builds a filter, then runs it
 * once paged by 100 and once unpaged. It puts the unpaged total in count and returns the page, or
 * null when nothing matches. SearchNotifications and GetValidNotifications decide validity by
 * comparing StartValidTime and EndValidTime with a supplied time string. Writes go through Insert,
 * Save and a batch delete by ObjectId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;
using MiraLin.Data;

namespace MiraLin.Entity.Notification
{
    public class NotifyProxy
    {
        private MongoRepository<NotifyEntity> _repository = null;

        public NotifyProxy()
        {
            _repository = new MongoRepository<NotifyEntity>(NotifyEntity.CollectionName);
        }

        /// <summary>
        /// 查询通知
        /// </summary>
        /// <returns></returns>
        public List<NotifyEntity> GetNotifications(string ownerId, int page, string order, string orderType, out long count)
        {
            // Pages are zero-based and hold 100 rows: page 1 skips 100 and returns rows 101 to
            // 200.
            int skip = page * 100;

            // The default order is newest CreateTime first. A non-blank order picks the field,
            // sorted descending only when orderType is exactly "desc".
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc") sortBy = SortBy.Descending(order);
                else sortBy = SortBy.Ascending(order);
            }

            MongoCursor<NotifyEntity> countCursor = null;
            MongoCursor<NotifyEntity> dbCursor = null;            

            // A blank ownerId lists every notification in the collection; otherwise only those
            // whose OwnerId matches.
            if (ownerId == null || ownerId.Trim().Length == 0)
            {
                countCursor = _repository.Collection.FindAll();
                dbCursor = _repository.Collection.FindAll().SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
            }
            else
            {
                countCursor = _repository.Find(Query.EQ("OwnerId", ownerId));
                dbCursor = _repository.Find(Query.EQ("OwnerId", ownerId)).SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
            }

            // count stays 0, and null is returned, when nothing matches. Otherwise count is the
            // unpaged total: with 230 matches, page 2 returns 30 rows and count is 230.
            count = 0;

            //查询数据
            if (dbCursor != null && dbCursor.Count() > 0)
            {
                //返回查询总条数
                count = countCursor.LongCount();

                //返回查询结果
                List<NotifyEntity> notifyList = dbCursor.ToList();
                if (notifyList != null && notifyList.Count > 0)
                {
                    return notifyList;
                }
            }

            return null;
        }

        /// <summary>
        /// 查询通知
        /// </summary>
        /// <returns></returns>
        public List<NotifyEntity> SearchNotifications(string ownerId, int page, string order, string orderType, string condition, out long count)
        {
            int skip = page * 100;

            IMongoSortBy sortBy = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc") sortBy = SortBy.Descending(order);
                else sortBy = SortBy.Ascending(order);
            }

            // condition is used in two ways. It is compared as a date string against the validity
            // window, so a notice is active when StartValidTime <= condition <= EndValidTime. It
            // is also a case-insensitive text search over Topic, Audience and CreateTime,
            // so regex metacharacters in it are matched literally.
            string pattern = Regex.Escape(condition);
            // Either branch is enough: a notice active at the given time is returned even if none
            // of its text fields match.
            IMongoQuery compound = Query.Or(Query.And(Query.LTE("StartValidTime", condition), Query.GTE("EndValidTime", condition)),
                Query.Or(Query<NotifyEntity>.Matches(x => x.Topic, new BsonRegularExpression(pattern, "i")), Query<NotifyEntity>.Matches(x => x.Audience, new BsonRegularExpression(pattern, "i")),
                    Query<NotifyEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i"))));

            MongoCursor<NotifyEntity> countCursor = null;
            MongoCursor<NotifyEntity> dbCursor = null;            

            // The owner filter is ANDed around the whole OR, so it narrows both the date matches
            // and the text matches.
            if (ownerId == null || ownerId.Trim().Length == 0)
            {
                countCursor = _repository.Find(compound);
                dbCursor = _repository.Find(compound).SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
            }
            else
            {
                countCursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), compound));
                dbCursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), compound)).SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
            }
            
            count = 0;

            //查询数据
            if (dbCursor != null && dbCursor.Count() > 0)
            {
                //返回查询总条数
                count = countCursor.LongCount();

                //返回查询结果
                List<NotifyEntity> notifyList = dbCursor.ToList();
                if (notifyList != null && notifyList.Count > 0)
                {
                    return notifyList;
                }
            }

            return null;
        }

        /// <summary>
        /// 查询有效通知
        /// </summary>
        /// <param name="validDate"></param>
        /// <returns></returns>
        public List<NotifyEntity> GetValidNotifications(string validDate)
        {
            // The window is inclusive at both ends, with no paging or sort: every notification
            // active at validDate is returned, or null if there are none.
            MongoCursor<NotifyEntity> dbCursor = _repository.Collection.Find(Query.And(Query.LTE("StartValidTime", validDate), Query.GTE("EndValidTime", validDate)));

            if (dbCursor != null && dbCursor.Count() > 0)
            {
                List<NotifyEntity> notifyList = dbCursor.ToList();
                if (notifyList != null && notifyList.Count > 0)
                {
                    return notifyList;
                }
            }

            return null;
        }

        /// <summary>
        /// 根据Id查询通知
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public NotifyEntity GetNotifyById(string id)
        {
            // There is no blank check here, so id must be a valid 24-digit hex string or the
            // ObjectId constructor throws.
            MongoCursor<NotifyEntity> dbCursor = _repository.Find(Query<NotifyEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (dbCursor != null && dbCursor.Count() > 0)
            {
                List<NotifyEntity> notifyList = dbCursor.ToList();
                NotifyEntity notify = notifyList[0];
                return notify;
            }
            return null;
        }

        /// <summary>
        /// 增加通知
        /// </summary>
        /// <param name="notify"></param>
        public void AddNotification(NotifyEntity notify)
        {
            if (notify == null) return;
            _repository.Insert(notify);
        }

        /// <summary>
        /// 修改通知
        /// </summary>
        /// <param name="notify"></param>
        public void UpdateNotification(NotifyEntity notify)
        {
            if (notify == null) return;
            _repository.Save(notify);
        }

        /// <summary>
        /// 删除通知
        /// </summary>
        /// <param name="ids"></param>
        public void RemoveNotifications(List<string> ids)
        {
            // A null or empty id list does nothing. Each remaining id must parse as an ObjectId,
            // and all matching notifications are deleted with one $in query.
            if (ids == null || ids.Count == 0) return;
            
            List<ObjectId> objIds = new List<ObjectId>();

            foreach (string id in ids)
            {
                objIds.Add(new ObjectId(id));
            }

            IMongoQuery query = Query<NotifyEntity>.In(x => x.Id, objIds);
            _repository.Collection.Remove(query);
        }
    }
}
