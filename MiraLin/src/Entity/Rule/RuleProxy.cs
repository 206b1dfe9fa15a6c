 /*
  * Reads and writes RuleEntity documents through one repository on the collection name held by its
  * MongoProxy base. Callers can insert batches, save single rules, delete by ObjectId strings,
  * fetch one rule by id, or page through all rules or a text search 100 at a time under a chosen
  * sort. Rules can also be selected by Finished flag and ExecMode, either inside a GMT time window
  * or with start and end both stored as "0". Read methods return null when no document matches.
  */
 using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiraLin.Entity.Log;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;
using MiraLin.Data;

namespace MiraLin.Entity.Rule
{
    public class RuleProxy : MongoProxy
    {
       private MongoRepository<RuleEntity> _repository = null;
        public RuleProxy(string ownerId)
           : base(RuleEntity.CollectionName,ownerId )
        {
            // Built on the CollectionName member inherited from MongoProxy; the base constructor
            // runs first.
            _repository = new MongoRepository<RuleEntity>(CollectionName);
        }

        /// <summary>
        /// 批量创建响应规则。此批量包含的规则内容，均为相同。规则部署时：相同规则在不同fdms节点上部署。
        /// </summary>
        /// <param name="ruleList"></param>
        public  void AddRuleList(List<RuleEntity> ruleList)
        {
            // Null or empty lists return without a database call.
            if (ruleList == null || ruleList.Count == 0) return;
            _repository.Collection.InsertBatch(ruleList);
        }

        /// <summary>
        /// 更新业务条件规则
        /// </summary>
        /// <param name="rule"></param>
        public void Update(RuleEntity rule)
        {
            // A null rule is ignored rather than rejected.
            if (rule != null) _repository.Save(rule);
        }
        /// <summary>
        /// 分页获取规则
        /// </summary>
        /// <param name="page">按照100 1页存储，page从0开始计算</param>
        /// <param name="order">按照指定order排序，null按照创建时间降序排序</param>
        /// <param name="orderType">desc:降序索引；其他为升序索引</param>
        /// <param name="count">分页查询的规则总数</param>
        /// <returns></returns>
        public  List<RuleEntity> GetRules(int page, string order, string orderType, out long count)
        {
            // Zero-based pages of 100: page 1 skips the first 100 rules in sort order.
            int start = page*100;

            // The default is newest CreateTime first. A non-blank order sorts by that field,
            // descending only when orderType is exactly "desc".
            IMongoSortBy sort = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);

                else
                    sort = SortBy.Ascending(order);
            }

            //每页100条记录
            var ruleList = _repository.Collection.FindAll()
                                 .SetSortOrder(sort)
                                 .SetLimit(100)
                                 .SetSkip(start);

            // An unpaged cursor over the whole collection, used only for the total count.
            var rulewc = _repository.Collection.FindAll();
            count = 0;
            // The cursor's Count ignores skip and limit, so this test passes whenever the
            // collection holds any rule. With 250 rules, page 3 returns an empty list with count
            // 250; null with count 0 happens only for an empty collection.
            if (ruleList != null && ruleList.Count() > 0)
            {
                count = rulewc.Count();
                var rule = ruleList.ToList();
                return rule;
            }
            else return null; //没查到

        }

        public void DeleteRules(List<string> ids)
        {
            List<ObjectId> list = new List<ObjectId>();
            foreach (var id in ids)
            {
                // An invalid id throws before Remove, so nothing is deleted.
                list.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<RuleEntity>.In(x => x.Id, list);

            _repository.Collection.Remove(query);
        }

        //根据条件查询
        public  List<RuleEntity> SearchRules(int page, string condition,string order, string orderType, out long count)
        {
            int start = page*100;
            IMongoSortBy sort = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sort = SortBy.Descending(order);

                else
                    sort = SortBy.Ascending(order);
            }
            
            // The condition is matched as literal text, case-insensitively, over
            // CreateTime, RuleType, StartTime and EndTime; any one field matching selects the
            // rule.
            condition = Regex.Escape(condition);
            // Regex.Escape above throws on a null condition, before any query is built.
            var ruleList = _repository.Find(Query.Or(Query<RuleEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                                      Query<RuleEntity>.Matches(x => x.RuleType, new BsonRegularExpression(condition, "i")), 
                                      Query<RuleEntity>.Matches(x => x.StartTime, new BsonRegularExpression(condition, "i")), 
                                      Query<RuleEntity>.Matches(x => x.EndTime, new BsonRegularExpression(condition, "i"))
                               ))
                                 .SetSortOrder(sort)
                                 .SetLimit(100)
                                 .SetSkip(start);

            // The same four-field filter without paging, so count covers all matches and not just
            // this page.
            var rulewc = _repository.Find(Query.Or(Query<RuleEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(condition, "i")),
                                      Query<RuleEntity>.Matches(x => x.RuleType, new BsonRegularExpression(condition, "i")),
                                      Query<RuleEntity>.Matches(x => x.StartTime, new BsonRegularExpression(condition, "i")),
                                      Query<RuleEntity>.Matches(x => x.EndTime, new BsonRegularExpression(condition, "i"))
                               ));

            count = 0;
            if (ruleList != null && ruleList.Count() > 0)
            {
                count = rulewc.Count();
                var rule = ruleList.ToList();
                return rule;
            }
            else return null; //没查到

        }

        /// <summary>
        /// Returns every rule, unsorted and unpaged, or null for an empty collection.
        /// </summary>
        public List<RuleEntity> GetAll()
        {
            var rules = _repository.Collection.FindAll();
            if (rules != null && rules.Count() > 0)
                return rules.ToList();

            else return null; //没查到
        }

        public RuleEntity GetRuleById(string id)
        {
            // new ObjectId throws on a string that is not 24 hex digits. Of any matches,
            // FirstOrDefault takes the one with the latest CreateTime.
            var ruleList = _repository.Find(Query<RuleEntity>.EQ(x => x.Id, new ObjectId(id)))
                                        .SetLimit(1)
                                        .SetSortOrder(SortBy.Descending("CreateTime"));

            if (ruleList != null && ruleList.Count() > 0)
                return ruleList.FirstOrDefault();
          
            else return null; //没查到

        }

        public List<RuleEntity> GetRuleList(bool finished, ExecuteMode executeMode,string executeTime)
        {
            var queryList = new List<IMongoQuery>();
            // All filters are combined with And; Finished and ExecMode must match exactly.
            queryList.Add(Query.EQ("Finished", finished));
            queryList.Add(Query.EQ("ExecMode", executeMode));
            // A null, empty or whitespace-only executeTime drops the time filter. Otherwise the
            // rule's StartTimeGMT and EndTimeGMT must enclose it, both ends inclusive, compared as
            // strings, which follows time order only when all use the same fixed-width layout.
            if (executeTime != null && executeTime.Trim() != string.Empty)
            {
                queryList.Add(Query.LTE("StartTimeGMT", executeTime));
                queryList.Add(Query.GTE("EndTimeGMT", executeTime));
            }

            var ruleList = _repository.Find(Query.And(queryList));
            if (ruleList != null && ruleList.Count() > 0)
                return ruleList.ToList();
            else return null; //没查到
        }

        public List<RuleEntity> GetPerpetualRuleList(bool finished, ExecuteMode executeMode)
        {
            var queryList = new List<IMongoQuery>();
            queryList.Add(Query.EQ("Finished", finished));
            queryList.Add(Query.EQ("ExecMode", executeMode));
            // Here the plain StartTime and EndTime, not the GMT fields, must both equal the string
            // "0".
            queryList.Add(Query.EQ("StartTime", "0"));
            queryList.Add(Query.EQ("EndTime", "0"));
            // The Or has a single clause, so the filter is just the four equalities combined with
            // And.
            var ruleList = _repository.Find(Query.Or(Query.And(queryList)));

            if (ruleList != null && ruleList.Count() > 0)
                return ruleList.ToList();
            
            else return null; //没查到
        }
    }
}
