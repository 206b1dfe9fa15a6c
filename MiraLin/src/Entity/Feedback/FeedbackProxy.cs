/*
 * Reads and writes feedback threads in the feedback collection through a MongoRepository that each
 * proxy instance creates. Top-level feedback carries ParentId "root": GetFeedbacks and
 * SearchFeedbacks list only those entries, and GetFeedbacksByParentId lists the entries whose
 * ParentId equals a given value. Each list method builds a sort and a filter, then runs the filter
 * twice, once paged and once unpaged. It sets count to the unpaged total and returns the page, or
 * null when nothing matches. CountFeedbacksByRead counts entries by read flag, excluding those
 * owned by the given user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MiraLin.Data;

namespace MiraLin.Entity.Feedback
{
    public class FeedbackProxy
    {
        /// <summary>
        /// Bound to FeedbackEntity.CollectionName in the constructor; every method below, including
        /// the raw Collection deletes, goes through it.
        /// </summary>
        private MongoRepository<FeedbackEntity> _repository = null;

        public FeedbackProxy()
        {
            _repository = new MongoRepository<FeedbackEntity>(FeedbackEntity.CollectionName);
        }

        /// <summary>
        /// 查询会话反馈
        /// </summary>
        /// <returns></returns>
        public List<FeedbackEntity> GetFeedbacks(int page, string ownerId, string order, string orderType, out long count)
        {
            MongoCursor<FeedbackEntity> dbCursor = null;
            MongoCursor<FeedbackEntity> countCursor = null;

            // Pages are zero-based and hold 100 rows: page 0 skips 0, and page 3 skips 300 and
            // returns rows 301 to 400.
            int skip = page * 100;
            // The default order is newest CreateTime first. A non-blank order names the field to
            // sort by; orderType "desc" sorts it descending, and any other value, null included,
            // sorts it ascending.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc") sortBy = SortBy.Descending(order);
                else sortBy = SortBy.Ascending(order);
            }

            // A blank ownerId lists root feedback from every owner; otherwise only that owner's
            // root feedback is listed.
            if (ownerId == null || ownerId.Trim().Length == 0)
            {
                dbCursor = _repository.Find(Query.EQ("ParentId", "root")).SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
                // The count query repeats the filter without sort, skip or limit, so count is the
                // total across all pages: 250 matches span 3 pages, and count is 250 on each of
                // them.
                countCursor = _repository.Find(Query.EQ("ParentId", "root"));
            }
            else
            {
                dbCursor = _repository.Find(Query.And(Query.EQ("ParentId", "root"), Query.EQ("OwnerId", ownerId))).SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
                countCursor = _repository.Find(Query.And(Query.EQ("ParentId", "root"), Query.EQ("OwnerId", ownerId)));
            }

            // When nothing matches, count stays 0 and the method returns null rather than an empty
            // list, so callers must check for null.
            count = 0;

            //查询数据
            if (dbCursor != null && dbCursor.Count() > 0)
            {
                //返回查询总条数
                count = countCursor.Count();

                //返回查询结果
                List<FeedbackEntity> feedbackList = dbCursor.ToList();
                if (feedbackList != null && feedbackList.Count > 0)
                    return feedbackList;
            }

            return null;
        }

        /// <summary>
        /// 查询会话反馈
        /// </summary>
        /// <returns></returns>
        public List<FeedbackEntity> SearchFeedbacks(int page, string ownerId, string order, string orderType, string condition, out long count)
        {
            MongoCursor<FeedbackEntity> dbCursor = null;
            MongoCursor<FeedbackEntity> countCursor = null;

            int skip = page * 100;
            // Paging and sort follow the same rules as GetFeedbacks: 100 rows per zero-based page,
            // newest CreateTime first unless order is given.
            IMongoSortBy sortBy = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc") sortBy = SortBy.Descending(order);
                else sortBy = SortBy.Ascending(order);
            }

            // condition is matched as literal text, case-insensitively, against Topic, Author and CreateTime.
            // Content is not searched.
            string pattern = Regex.Escape(condition);
            // This text filter is ANDed with ParentId "root" and, when given, OwnerId, so entries
            // with any other ParentId never appear in search results.
            IMongoQuery compound = Query.Or(Query<FeedbackEntity>.Matches(x => x.Topic, new BsonRegularExpression(pattern, "i")),
                Query<FeedbackEntity>.Matches(x => x.Author, new BsonRegularExpression(pattern, "i")),
                Query<FeedbackEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")));

            if (ownerId == null || ownerId.Trim().Length == 0)
            {
                dbCursor = _repository.Find(Query.And(Query.EQ("ParentId", "root"), compound)).SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
                countCursor = _repository.Find(Query.And(Query.EQ("ParentId", "root"), compound));
            }
            else
            {
                dbCursor = _repository.Find(Query.And(Query.EQ("ParentId", "root"), Query.EQ("OwnerId", ownerId), compound)).SetSortOrder(sortBy).SetSkip(skip).SetLimit(100);
                countCursor = _repository.Find(Query.And(Query.EQ("ParentId", "root"), Query.EQ("OwnerId", ownerId), compound));
            }

            count = 0;

            //查询数据
            if (dbCursor != null && dbCursor.Count() > 0)
            {
                //返回查询总条数
                count = countCursor.Count();

                //返回查询结果
                List<FeedbackEntity> feedbackList = dbCursor.ToList();
                if (feedbackList != null && feedbackList.Count > 0)
                    return feedbackList;
            }

            return null;
        }

        /// <summary>
        /// 根据Id查询反馈
        /// </summary>
        /// <returns></returns>
        public FeedbackEntity GetFeedbackById(string id)
        {
            // A blank id returns null. Any other id must be a 24-digit hex string, or the ObjectId
            // constructor throws.
            if (id == null || id.Trim().Length == 0) return null;

            IMongoQuery query = Query<FeedbackEntity>.EQ(x => x.Id, new ObjectId(id));
            MongoCursor<FeedbackEntity> dbCursor = _repository.Find(query);

            if (dbCursor != null && dbCursor.Count() > 0)
            {
                List<FeedbackEntity> feedbackList = dbCursor.ToList();
                // Ids are unique, so the first element is the only match.
                return feedbackList[0];
            }

            return null;
        }

        /// <summary>
        /// 根据父ID查询反馈
        /// </summary>
        /// <returns></returns>
        public List<FeedbackEntity> GetFeedbacksByParentId(int page, string parentId, out long count)
        {
            count = 0;

            // count is already 0 at this point, so a blank parentId yields null with count 0.
            if (parentId == null || parentId.Trim().Length == 0) return null;

            int skip = page * 100;

            // No sort is set here, so entries come back in the server's natural order, still paged
            // by 100.
            MongoCursor<FeedbackEntity> dbCursor = _repository.Find(Query.EQ("ParentId", parentId)).SetSkip(skip).SetLimit(100);
            MongoCursor<FeedbackEntity> countCursor = _repository.Find(Query.EQ("ParentId", parentId));

            //查询数据
            if (dbCursor != null && dbCursor.Count() > 0)
            {
                //返回查询总条数
                count = countCursor.Count();

                //返回查询结果
                List<FeedbackEntity> feedbackList = dbCursor.ToList();
                if (feedbackList != null && feedbackList.Count > 0)
                {
                    return feedbackList;
                }
            }

            return null;
        }

        /// <summary>
        /// 增加反馈
        /// </summary>
        /// <param name="feedback"></param>
        public void AddFeedback(FeedbackEntity feedback)
        {
            if (feedback == null) return;
            _repository.Insert(feedback);
        }

        /// <summary>
        /// 修改反馈
        /// </summary>
        /// <param name="feedbackList"></param>
        public void UpdateFeedback(List<FeedbackEntity> feedbackList)
        {
            // A null or empty list does nothing; otherwise each entity is saved with its own
            // repository call.
            if (feedbackList == null || feedbackList.Count == 0) return;

            foreach (FeedbackEntity feedback in feedbackList)
            {
                _repository.Save(feedback);
            } 
        }

        /// <summary>
        /// 删除反馈
        /// </summary>
        /// <param name="ids"></param>
        public void RemoveFeedbacks(List<string> ids)
        {
            List<ObjectId> objIds = new List<ObjectId>();

            foreach (string id in ids)
            {
                objIds.Add(new ObjectId(id));
            }

            // All ids are removed with a single $in delete; ids that match no document are simply
            // not found. Each string must parse as an ObjectId first.
            IMongoQuery query = Query<FeedbackEntity>.In(x => x.Id, objIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// 查询未读反馈数量
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="isRead"></param>
        /// <returns></returns>
        public long CountFeedbacksByRead(string ownerId, List<string> parentIds, bool isRead)
        {
            // With no owner to exclude, the method returns 0 without querying.
            if (ownerId == null || ownerId.Trim().Length == 0) return 0;

            MongoCursor<FeedbackEntity> dbCursor = null;
            // A document with no IsRead field matches whatever isRead is, so even with isRead
            // true, documents that lack the field are counted.
            IMongoQuery compound = Query.Or(Query.NotExists("IsRead"), Query.EQ("IsRead", isRead));
            
            if (parentIds == null || parentIds.Count == 0)
            {
                // NE on OwnerId counts entries written by anyone except ownerId. When parentIds is
                // given, the count is further limited to entries whose ParentId is in that list.
                dbCursor = _repository.Find(Query.And(Query.NE("OwnerId", ownerId), compound));
            }
            else
            {
                dbCursor = _repository.Find(Query.And(Query.NE("OwnerId", ownerId), Query.In("ParentId", parentIds.ConvertAll<BsonValue>(x => x)),
                    compound));
            }

            if (dbCursor != null && dbCursor.Count() > 0)
            {
                return dbCursor.Count();
            }

            return 0;
        }
    }
}
