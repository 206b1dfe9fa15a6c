#region

using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MiraLin.Data;
using MiraLin.Utils;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

#endregion

namespace MiraLin.Entity.Provision
{
    /// <summary>
    /// Provision queries scoped to one owner's collection; list lookups return null instead of an
    /// empty list.
    /// </summary>
    public class ProvisionProxy : MongoProxy
    {
        /// <summary>
        ///   The provisionEntity repository.
        /// </summary>
        private MongoRepository<ProvisionEntity> _repository = null;

        /// <summary>
        ///   Initializes a new instance of the <see cref="ProvisionProxy" />
        ///   class.
        /// </summary>
        /// <param name="ownerId"> Specified owner id. </param>
        public ProvisionProxy(string ownerId)
            : base(ProvisionEntity.CollectionName, ownerId)
        {
            _repository = new MongoRepository<ProvisionEntity>(CollectionName);
        }

        /// <summary>
        ///   Add provision(s).
        /// </summary>
        /// <param name="provList"> Provision Entity list. </param>
        public void AddProvisions(List<ProvisionEntity> provList)
        {
            _repository.Collection.InsertBatch(provList);
        }

        /// <summary>
        ///   Delete provisions.
        /// </summary>
        /// <param name="ids"> All of Provision Entity's Id. </param>
        public void DeleteProvisions(List<string> ids)
        {
            // A malformed id throws while converting, before any removal happens.
            var bidIds = new List<ObjectId>();
            foreach (var id in ids)
            {
                bidIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<ProvisionEntity>.In(x => x.Id, bidIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        ///   Delete provisions which belong the specified temps.
        /// </summary>
        /// <param name="tempIds"> The provision template ids. </param>
        public void DeleteProvisionsOfTemp(List<string> tempIds)
        {
            // A null list is passed straight into the In query.
            IMongoQuery query = Query<ProvisionEntity>.In(x => x.ProvisionTempId, tempIds);
            _repository.Collection.Remove(query);
        }


        /// <summary>
        ///   Delete provision.
        /// </summary>
        /// <param name="mac"> Mac of provision. </param>
        public void DeleteProvisionsByMac(string mac)
        {
            // Blank input returns early, so it can never widen into removing every document with
            // an empty Mac.
            if (mac == null || mac.Trim().Length == 0) return;
            _repository.Collection.Remove(Query.EQ("Mac", mac));
        }

        /// <param name="prov"> The prov. </param>
        public void UpdateProvision(ProvisionEntity prov)
        {
            _repository.Save(prov);
        }

        /// <param name="provList"> The prov list. </param>
        public void UpdateProvisions(List<ProvisionEntity> provList)
        {
            // One round trip per entity; a failure part-way leaves earlier saves applied.
            foreach (var prov in provList)
            {
                _repository.Save(prov);
            }
        }

        public List<ProvisionEntity> GetProvisions()
        {
            var provisions = _repository.Collection.FindAll();

            if (provisions != null && provisions.Count() > 0)
            {
                var list = provisions.ToList();
                return list;
            }
            return null;
        }

        /// <param name="condition"> The condition. </param>
        public long CountProvisions(string condition)
        {
            // The condition argument is ignored; the whole collection is always counted.
            var provisions = _repository.Collection.FindAll();

            if (provisions != null)
                return provisions.Count();
            return 0;
        }


        /// <param name="parentId"> The parent id. </param>
        /// <param name="page"> The page. </param>
        /// <param name="order"> The order. </param>
        /// <param name="orderType"> The order type. </param>
        /// <param name="total"> The total. </param>
        public List<ProvisionEntity> GetProvisionsByParentId(string parentId, int page, string order, string orderType,
            out long total)
        {
            // Page size 100, zero-based: page 1 skips 100 records.
            var index = page * 100;

            var sortDocKeys = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortDocKeys = SortBy.Descending(order);
                else
                    sortDocKeys = SortBy.Ascending(order);
            }

            // Separate cursor without limit so the total covers every match, not just this page.
            var provisionsWithoutLimit = _repository.Collection.Find(Query.EQ("ProvisionTempId", parentId));

            var provisions =
                _repository.Collection.Find(Query.EQ("ProvisionTempId", parentId))
                           .SetSortOrder(sortDocKeys)
                           .SetLimit(100)
                           .SetSkip(index);

            total = 0;
            // Total stays 0 when the page is empty, even if earlier pages had matches.
            if (provisions != null && provisions.Count() > 0)
            {
                total = provisionsWithoutLimit.Count();
                var list = provisions.ToList();
                return list;
            }

            return null;
        }

        public List<ProvisionEntity> SearchProvisionsByParentId(string parentId, string condition, int page,
            string order, string orderType,
            out long total)
        {
            var index = page * 100;

            var sortDocKeys = SortBy.Descending("CreateTime");

            if (order != null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    sortDocKeys = SortBy.Descending(order);
                else
                    sortDocKeys = SortBy.Ascending(order);
            }

            // Condition is escaped and matched as literal text, case-insensitively, on Mac or CreateTime.
            var querys = Query.Or(Query<ProvisionEntity>.Matches(x => x.Mac, new BsonRegularExpression(Regex.Escape(condition), "i")), 
                Query<ProvisionEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(Regex.Escape(condition), "i")));

            var provisionsWithoutLimit = _repository.Collection.Find(Query.And(Query.EQ("ProvisionTempId", parentId), querys));

            var provisions =
                _repository.Collection.Find(Query.And(Query.EQ("ProvisionTempId", parentId), querys))
                           .SetSortOrder(sortDocKeys)
                           .SetLimit(100)
                           .SetSkip(index);

            total = 0;
            if (provisions != null && provisions.Count() > 0)
            {
                total = provisionsWithoutLimit.Count();
                var list = provisions.ToList();
                return list;
            }

            return null;
        }

        /// <summary>
        ///   Get a list of provision entity by provision template id.
        /// </summary>
        /// <param name="parentId"> The provision template id. </param>
        /// <returns> The provision entity list. </returns>
        public List<ProvisionEntity> GetProvisionsByParentId(string parentId)
        {
            var provisions =
                _repository.Find(Query.EQ("ProvisionTempId", parentId)).SetSortOrder(SortBy.Descending("CreateTime"));
            if (provisions != null && provisions.Count() > 0)
            {
                var list = provisions.ToList();
                return list;
            }

            return null;
        }

        /// <summary>
        ///   Get provision object by mac of provision.
        /// </summary>
        /// <param name="mac"> The mac. </param>
        /// <returns> Provision object. </returns>
        public ProvisionEntity GetProvisionByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0) return null;
            var provisions = _repository.Find(Query.EQ("Mac", mac)).SetSortOrder(SortBy.Descending("CreateTime"));
            // Sorted by newest first, so with duplicate Macs the latest record is returned.
            var provision = GlobalUtils.CursorFirst<ProvisionEntity>(provisions);

            return provision;
        }

        /// <summary>
        ///   Get a provision entity by id.
        /// </summary>
        /// <param name="id"> Provision entity id. </param>
        /// <returns> Provision entity. </returns>
        public ProvisionEntity GetProvisionById(string id)
        {
            // The query is built from the template entity type; it targets the Id field and runs
            // against this collection.
            IMongoQuery query = Query<ProvisionTempEntity>.EQ(x => x.Id, new ObjectId(id));
            var provs = _repository.Find(query);
            if (provs != null && provs.Count() > 0)
            {
                var list = provs.ToList();
                return list[0];
            }
            return null;
        }
       
        /// <summary>
        ///   Get a provision entity by macs.
        /// </summary>
        /// <param name="macs"> A List of Macs.. </param>
        /// <returns> A List of Provision entity. </returns>
        public List<ProvisionEntity> GetProvisionByMacs(List<string> macs)
        {
            if (macs == null || macs.Count == 0) return null;
            // Each string is cast to BsonValue because the untyped In expects BSON values.
            var provs = _repository.Find(Query.In(
                "Mac", macs.ConvertAll(x => (BsonValue)x)));
            var list = GlobalUtils.CursorToList<ProvisionEntity>(provs);

            if (list != null && list.Count > 0)
                return list;

            return null;
        }
    }
}
