/*
 * Defines named groups that carry a list of column conditions, stored in the "group" collection.
 * GroupProxy wraps a repository on that collection to insert, save, delete, look up and page
 * through groups. The listing and search methods share one pattern. They take a zero-based page of
 * 100 documents, sorted by CreateTime descending unless the caller names another field. They
 * report the total match count through an out parameter and return null instead of a list when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MongoDB.Bson;

using MiraLin.Data;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace MiraLin.Entity.Group
{
    /// <summary>
    /// One filter on a named column: either a single value in RangeStart, or a RangeStart..RangeEnd
    /// span when IsRange is set.
    /// </summary>
    public class ConditionItem
    {
        public string ColumnName { get; set; }
        public bool IsRange { get; set; }
        public string RangeStart { get; set; }
        public string RangeEnd { get; set; }
        public CompareType Compare { get; set; }
        public ConditionItem()
        { }

        /// <summary>
        /// A column name and a RangeStart are required. RangeEnd matters only for ranges, so
        /// IsRange false with RangeEnd null is valid, and whitespace-only strings count as missing.
        /// </summary>
        public bool IsValid()
        {
            if (ColumnName == null || ColumnName.Trim().Length == 0)
                return false;
            if (RangeStart == null || RangeStart.Trim().Length == 0)
                return false;
            if (IsRange && (RangeEnd == null || RangeEnd.Trim().Length == 0))
                return false;
            return true;
        }
    }
    public class GroupEntity : MongoEntity
    {
        public static string CollectionName = "group";

        public string OwnerId { get; set; }
        public string CreateTime { get; set; }


        public string GroupName { get; set; }

        /// <summary>
        /// The constructor leaves this unset, so a group built in code has a null condition list
        /// until one is assigned.
        /// </summary>
        public List<ConditionItem> Conditions { get; set; }
        public string IdString
        {
            get
            {
                return this.Id.ToString();
            }
        }

        public GroupEntity()
        {
            this.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    public class GroupProxy:MongoProxy
    {
        private MongoRepository<GroupEntity> _repository = null;

        /// <summary>
        /// The base receives the collection name and owner id, and the repository is then opened on
        /// the inherited CollectionName.
        /// </summary>
        public GroupProxy(string ownerId):base(GroupEntity.CollectionName,ownerId)
        {
            _repository = new MongoRepository<GroupEntity>(CollectionName);
        }

        public void AddGroups(List<GroupEntity> grpList)
        {
            // Every item is inserted as a new document, and nothing checks for existing groups
            // with the same name.
            this._repository.Collection.InsertBatch(grpList);
        }

        public void UpdateGroup(GroupEntity grp)
        {
            // Save writes the whole document keyed by its Id, replacing the stored copy rather
            // than patching single fields.
            this._repository.Save(grp);
        }

      
       
        public void DeleteGroups(List<string> ids)
        {
            List<ObjectId> bson_ids = new List<ObjectId>();
            foreach (string id in ids)
            {
                // Each id must parse as an ObjectId. One malformed string throws here, before the
                // Remove runs, so nothing is deleted.
                bson_ids.Add(new ObjectId(id));
            }
            var query = Query<GroupEntity>.In(x => x.Id, bson_ids);

            this._repository.Collection.Remove(query);
        }

        public GroupEntity GetGroupById(string id)
        {
            MongoCursor<GroupEntity> items = this._repository.Find(Query<GroupEntity>.EQ(x => x.Id, new ObjectId(id)));
            // Count issues its own count query before ToList reads the documents. The first
            // document read is returned, or null when none match.
            if (items != null && items.Count() > 0)
            {
                List<GroupEntity> list = items.ToList<GroupEntity>();
                return list[0];
            }
            return null;
        }
        public GroupEntity GetGroupByGroupName(string groupName)
        {
            // Exact, case-sensitive match on GroupName with no sort. If several groups share a
            // name, which one comes first is not fixed.
            MongoCursor<GroupEntity> items = this._repository.Find(Query.EQ("GroupName",groupName));
            if (items != null && items.Count() > 0)
            {
                List<GroupEntity> list = items.ToList<GroupEntity>();
                return list[0];
            }
            return null;
        }

        public List<GroupEntity> GetGroups()
        {

            // The whole collection is returned newest first by the CreateTime string, or null when
            // it is empty.
            MongoCursor<GroupEntity> items = this._repository.Collection.FindAll().SetSortOrder(SortBy.Descending("CreateTime"));
            if (items != null && items.Count() > 0)
            {
                List<GroupEntity> list = items.ToList<GroupEntity>();
                return list;
            }
            return null;
        }

        public List<GroupEntity> GetGroups(int page, string order, string orderType, out long count)
        {
            // Pages start at zero, so page 2 skips 200 documents and returns documents 201 to 300.
            int skip = page * 100;
            IMongoSortBy byCreateTime = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                // The caller's field name is used as given. Any orderType other than "desc", null
                // included, sorts ascending.
                if (orderType == "desc")
                    byCreateTime = SortBy.Descending(order);
                else
                    byCreateTime = SortBy.Ascending(order);
            }
            MongoCursor<GroupEntity> items = this._repository.Collection.FindAll().SetSortOrder(byCreateTime).SetLimit(100).SetSkip(skip);
            // A second, unpaged cursor over the whole collection supplies the total count.
            MongoCursor<GroupEntity> allitems = this._repository.Collection.FindAll();
            count = 0;
            // A cursor's Count counts every match and ignores skip and limit. This therefore tests
            // whether any group exists at all, and a page past the end yields an empty list, not
            // null.
            if (items != null && items.Count() > 0)
            {
                count = allitems.Count();
                List<GroupEntity> list = items.ToList<GroupEntity>();
                return list;
            }
            return null;

        }
        public List<GroupEntity> SearchGroups(int page, string condition, string order, string orderType, out long count)
        {
            int skip = page * 100;
            IMongoSortBy byCreateTime = SortBy.Descending("CreateTime");
            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    byCreateTime = SortBy.Descending(order);
                else
                    byCreateTime = SortBy.Ascending(order);
            }
            // Escaping makes the search text literal, so "a.b" matches only "a.b". The "i" option
            // makes it case-insensitive and matches it anywhere in CreateTime or GroupName.
            // Regex.Escape throws on a null condition.
            string pattern = Regex.Escape(condition);
            MongoCursor<GroupEntity> items = this._repository.Find(Query.Or(Query<GroupEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                           Query<GroupEntity>.Matches(x => x.GroupName, new BsonRegularExpression(pattern, "i"))))
                           .SetSortOrder(byCreateTime).SetLimit(100).SetSkip(skip);
            // The same filter without sort or paging, used only for the total count.
            MongoCursor<GroupEntity> allitems = this._repository.Find(Query.Or(Query<GroupEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                           Query<GroupEntity>.Matches(x => x.GroupName, new BsonRegularExpression(pattern, "i"))));
            count = 0;
            if (items != null && items.Count() > 0)
            {
                count = allitems.Count();
                List<GroupEntity> list = items.ToList<GroupEntity>();
                return list;
            }

            return null;
        }

       
    }
}
