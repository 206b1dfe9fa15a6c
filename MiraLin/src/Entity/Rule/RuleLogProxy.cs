/*
 * Stores rule log entries through the MongoProxy base and a MongoRepository, supporting batch
 * insert, single save, delete by id and a full clear. Reads return either the newest log for a
 * rule or all logs newest first, 100 per zero-based page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MiraLin.Data;

namespace MiraLin.Entity.Rule
{
    public class RuleLogProxy : MongoProxy
    {
        private MongoRepository<RuleLogEntity> _repository = null;

        public RuleLogProxy(string ownerId)
            : base(RuleLogEntity.CollectionName, ownerId)
        {
            // CollectionName is the inherited member, not RuleLogEntity.CollectionName.
            _repository = new MongoRepository<RuleLogEntity>(CollectionName);
        }

        /// <summary>
        /// 批量增加规则日志
        /// </summary>
        /// <param name="ruleLogList"></param>
        public void AddRuleLogs(List<RuleLogEntity> ruleLogList)
        {
            if (ruleLogList == null || ruleLogList.Count == 0) return;
            _repository.Collection.InsertBatch(ruleLogList);
        }

        /// <summary>
        /// 修改规则日志
        /// </summary>
        /// <param name="ruleLog"></param>
        public void UpdateRuleLog(RuleLogEntity ruleLog)
        {
            if (ruleLog == null) return;
            _repository.Save(ruleLog);
        }

        /// <summary>
        /// 删除规则日志
        /// </summary>
        /// <param name="ids"></param>
        public void DeleteRuleLogs(List<string> ids)
        {
            if (ids == null || ids.Count == 0) return;

            List<ObjectId> objIds = new List<ObjectId>();

            foreach (string id in ids)
            {
                objIds.Add(new ObjectId(id));
            }

            IMongoQuery query = Query<RuleLogEntity>.In(x => x.Id, objIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// Removes every document in the collection, regardless of the ownerId this proxy was
        /// created with.
        /// </summary>
        public void Clear()
        {
            _repository.Collection.RemoveAll();
        }

        public RuleLogEntity GetRuleLogByRuleId(string ruleId)
        {
            if (ruleId == null || ruleId.Trim().Length == 0) return null;

            // ruleId is used as a regular-expression pattern, not compared for equality, so any
            // RuleId the pattern matches qualifies. The descending sort with limit 1 then keeps
            // only the newest of them.
            IMongoQuery query = Query<RuleLogEntity>.Matches(x => x.RuleId, ruleId);
            MongoCursor<RuleLogEntity> logCursor = _repository.Find(query).SetLimit(1).SetSortOrder(SortBy.Descending(new string[] { "CreateTime" }));

            if (logCursor != null && logCursor.Count() > 0)
            {
                return logCursor.FirstOrDefault();
            }

            return null;
        }

        public List<RuleLogEntity> GetRuleLogs(int page)
        {
            int skip = page * 100;
            // Page 0 returns the 100 newest logs by CreateTime and page 1 the next 100; null is
            // returned when nothing is found.
            MongoCursor<RuleLogEntity> dbCursor = _repository.Collection.FindAll().SetSkip(skip).SetLimit(100).SetSortOrder(SortBy.Descending(new string[] { "CreateTime" }));
            if (dbCursor != null && dbCursor.Count() > 0)
                return dbCursor.ToList();

            return null;
        }
    }
}
