/*
 * Stores and queries address records whose LocationIds field holds a set of location ids.
 * AddAddresses first removes stored addresses whose LocationIds equal those of an incoming one,
 * then inserts the new batch. Lookups match by id, parent, creation time, or LocationIds.
 * LocationIds can be matched either by containing all given ids or by equalling them exactly.
 * Paged listing and search follow a 100-per-page, CreateTime-descending pattern with an out total.
 * Most lookups return null rather than an empty list when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MongoDB.Bson;
using MiraLin.Data;
using System.Linq.Expressions;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Text.RegularExpressions;

namespace MiraLin.Entity.Location
{
    public class AddressProxy : MongoProxy
    {
        private MongoRepository<AddressEntity> _repository = null;
        public AddressProxy(string ownerId):base(AddressEntity.CollectionName,ownerId)
        {
            _repository = new MongoRepository<AddressEntity>(this.CollectionName);
        }
        public void AddAddresses(List<AddressEntity> addressList)
        {
            // Every stored address is loaded and compared in memory against every incoming one, so
            // the work grows with existing times new.
            List<AddressEntity> lstExist = this.GetAddresses();
            if (lstExist != null && lstExist.Count > 0)
            {
                List<ObjectId> existids = new List<ObjectId>();
                foreach (AddressEntity existItem in lstExist)
                {
                    foreach (AddressEntity item in addressList)
                    {
                        // An existing address matching a new one by LocationIds is queued for
                        // removal, so the insert replaces it instead of adding a second copy.
                        if (existItem.LocationIds == item.LocationIds)
                        {
                            existids.Add(new ObjectId(existItem.Id.ToString()));
                        }
                    }
                }

                var queryForExist = Query<AddressEntity>.In(x => x.Id, existids);
                // Removal and insert are separate writes, so if InsertBatch fails the matching old
                // addresses are already gone.
                this._repository.Collection.Remove(queryForExist);
            }

            this._repository.Collection.InsertBatch(addressList);
        }
        public void DeleteAddresses(List<string> ids)
        {
            List<ObjectId> bson_ids = new List<ObjectId>();
            foreach (string id in ids)
            {
                bson_ids.Add(new ObjectId(id));
            }
            var query = Query<AddressEntity>.In(x => x.Id, bson_ids);
            this._repository.Collection.Remove(query);
        }
       
        /// <summary>
        /// Sets one field, named by the caller, to a string value on the document with that id. The
        /// field name goes into the update verbatim, and a malformed id throws before any write.
        /// </summary>
        public void UpdateAddress(string id, string name, string value)
        {
            this._repository.Update(Query<AddressEntity>.EQ(x => x.Id, new ObjectId(id)), Update.Set(name, value));
             
        }

        /// <summary>
        /// Exact ParentId match with no sort; returns null when there are no children.
        /// </summary>
        public List<AddressEntity> GetSubAddresses(string parentId)
        {
            MongoCursor<AddressEntity> items = this._repository.Find(Query.EQ("ParentId", parentId));
            if (items != null && items.Count() > 0)
            {
                List<AddressEntity> list = items.ToList<AddressEntity>();
                return list;
            }
            return null;
        }
        public List<AddressEntity> GetAddresses(int page, string order, string orderType, out long count)
        {
            // Page 0 skips nothing and returns the first 100 in the chosen order.
            int skip = page * 100;
            IMongoSortBy byCreateTime = SortBy.Descending("CreateTime");
            if (order!=null && order.Trim().Length > 0)
            {
                if (orderType == "desc")
                    byCreateTime = SortBy.Descending(order);
                else
                    byCreateTime = SortBy.Ascending(order);
            }
            // Count on this cursor ignores skip and limit, so a page past the last match gives an
            // empty list, while null means no address exists.
            MongoCursor<AddressEntity> items = this._repository.Collection.FindAll().SetSortOrder(byCreateTime).SetLimit(100).SetSkip(skip);
            MongoCursor<AddressEntity> allitems = this._repository.Collection.FindAll();
            count = 0;
            if (items != null && items.Count() > 0)
            {
                count = allitems.Count();
                List<AddressEntity> list = items.ToList<AddressEntity>();
                return list;
            }
            return null;

        }
        public List<AddressEntity> SearchAddresses(int page, string condition, string order, string orderType, out long count)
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

            // The condition is split on commas, so "3,7" becomes ["3","7"] and a LocationIds set
            // must hold both to match. Text without commas becomes a one-item array.
            BsonArray locations = new BsonArray();
            string[] locationids=condition.Split(new char[]{','});
            if (locationids.Length > 1)
                locations.AddRange(locationids);
            else
                locations.Add(condition);

            // The whole condition, commas included, is also matched literally and
            // case-insensitively inside CreateTime. A document qualifies if either test passes.
            string pattern = Regex.Escape(condition);
            MongoCursor<AddressEntity> items = this._repository.Find(Query.Or(Query<AddressEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                             Query.All("LocationIds", locations)))
                             .SetSortOrder(byCreateTime).SetLimit(100).SetSkip(skip);
            // The same filter without paging, used only for the total count.
            MongoCursor<AddressEntity> allitems = this._repository.Find(Query.Or(Query<AddressEntity>.Matches(x => x.CreateTime, new BsonRegularExpression(pattern, "i")),
                             Query.All("LocationIds", locations)));
            count = 0;
            if (items != null && items.Count() > 0)
            {
                count = allitems.Count();
                List<AddressEntity> list = items.ToList<AddressEntity>();
                return list;
            }
            return null;
        }

        #region gc

        



        /// <summary>
        /// Newest first by CreateTime; AddAddresses uses this full list to find addresses to
        /// replace.
        /// </summary>
        public List<AddressEntity> GetAddresses()
        {

            MongoCursor<AddressEntity> items = this._repository.Collection.FindAll().SetSortOrder(SortBy.Descending("CreateTime"));
            if (items != null && items.Count() > 0)
            {
                List<AddressEntity> list = items.ToList<AddressEntity>();
                return list;
            }
            return null;
        }

        /// <summary>
        /// Query.All matches addresses whose LocationIds contain every given id in any order, extra
        /// ids allowed. Results come back unsorted.
        /// </summary>
        public List<AddressEntity> GetAddresses(LinkedList<string> locationIds)
        {

            BsonArray locations = new BsonArray();
            locations.AddRange(locationIds.ToArray());
            MongoCursor<AddressEntity> items = this._repository.Find(Query.All("LocationIds", locations));
            if (items != null && items.Count() > 0)
            {
                return items.ToList<AddressEntity>();
            }
            return null;
        }

        /// <summary>
        /// Equality against an array requires the stored LocationIds to hold exactly these ids in
        /// this order. The newest such address is returned.
        /// </summary>
        public  AddressEntity GetAddressByLocationIds(LinkedList<string> locationIds)
        {

            BsonArray locations = new BsonArray();
            locations.AddRange(locationIds.ToArray());
            MongoCursor<AddressEntity> items = this._repository.Find(Query.EQ("LocationIds", locations)).SetLimit(1).SetSortOrder(SortBy.Descending("CreateTime"));
            if (items != null && items.Count() > 0)
            {
                return items.FirstOrDefault<AddressEntity>();
            }
            return null;
        }

        public AddressEntity GetAddress(string parentId, string createTime)
        {
            // A null parentId is searched as the literal string "null", so only documents storing
            // that text match, not ones with a missing or BSON-null ParentId.
            MongoCursor<AddressEntity> items = this._repository.Find(Query.And(Query.EQ("ParentId", parentId==null?"null":parentId),
                    Query.EQ("CreateTime", createTime)));
            if (items != null && items.Count() > 0)
            {
                List<AddressEntity> list = items.ToList<AddressEntity>();
                return list[0];
            }
            return null;
        }

        public AddressEntity GetAddressById(string id)
        {
            // A blank id returns null before ObjectId parsing, which would throw; a non-blank
            // malformed id still throws.
            if (id == null || id.Trim().Length == 0)
                return null;
            MongoCursor<AddressEntity> items = this._repository.Find(Query<AddressEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (items != null && items.Count() > 0)
            {
                List<AddressEntity> list = items.ToList<AddressEntity>();
                return list[0];
            }
            return null;
        }

        #endregion
    }
}
