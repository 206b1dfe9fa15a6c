/*
 * Models locations as a tree of named nodes linked by ParentId in the "location" collection.
 * LocationProxy adds, deletes and patches nodes and looks them up by parent, name or id.
 * Parent-and-name lookups search a null parent as the string "null". Unlike the other entities
 * here, the constructor sets no CreateTime.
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

namespace MiraLin.Entity.Location
{
    public class LocationEntity:MongoEntity
    {
        public static string CollectionName = "location";
       

        public string OwnerId { get; set; }
        public string ParentId { get; set; }
        public string Location { get; set; }
        public string CreateTime { get; set; }
        public string IdString
        {
            get
            {
                return this.Id.ToString();
            }
        }
        public LocationEntity()
        {
        }
    }

    public class LocationProxy : MongoProxy
    {
        private MongoRepository<LocationEntity> _repository = null;

        public LocationProxy(string ownerId)
            : base(LocationEntity.CollectionName, ownerId)
        {
            _repository = new MongoRepository<LocationEntity>(CollectionName);
        }

        /// <summary>
        /// Existing nodes under the same parent that carry any incoming name are removed before the
        /// batch is inserted. For example, adding "A" and "B" under P replaces the stored P/A and
        /// P/B. Only the first item's ParentId is used for that removal, and an empty list throws
        /// at locations[0].
        /// </summary>
        public void AddLocations(List<LocationEntity> locations)
        {
            List<string> locstrs = new List<string>();
            foreach (LocationEntity item in locations)
            {
                locstrs.Add(item.Location);
            }
            this._repository.Collection.Remove(Query.And(Query.EQ("ParentId", locations[0].ParentId),
                           Query.In("Location", locstrs.ConvertAll<BsonValue>(x => x))));
            this._repository.Collection.InsertBatch(locations);

        }
        public void DeleteLocations(List<string> ids)
        {
            List<ObjectId> bson_ids = new List<ObjectId>();
            foreach (string id in ids)
            {
                bson_ids.Add(new ObjectId(id));
            }
            var query = Query<LocationEntity>.In(x => x.Id, bson_ids);
            this._repository.Collection.Remove(query);
        }

        public void UpdateLocation(string id, string name, string value)
        {
            // Sets one caller-named field to a string value on the node with that id; a malformed
            // id throws before any write.
            this._repository.Update(Query<LocationEntity>.EQ(x => x.Id, new ObjectId(id)), Update.Set(name, value));

        }

        public List<LocationEntity> GetSubLocations(string parentId)
        {
            // Returns the direct children of parentId, or null when it has none.
            MongoCursor<LocationEntity> items = this._repository.Find(Query.EQ("ParentId", parentId));
            if (items != null && items.Count() > 0)
            {
                List<LocationEntity> list = items.ToList<LocationEntity>();
                return list;
            }
            return null;
        }

        public LocationEntity GetLocation(string parentId, string location)
        {
            // A null parent becomes the string "null" so top-level nodes stored that way can be
            // found. The first of any duplicates is returned.
            MongoCursor<LocationEntity> items = this._repository.Find(Query.And(Query.EQ("ParentId",parentId==null?"null": parentId),
                 Query.EQ("Location", location)));
            if (items != null && items.Count() > 0)
            {
                List<LocationEntity> list = items.ToList<LocationEntity>();
                return list[0];
            }
            return null;
        }
        public LocationEntity GetLocationById(string id)
        {
            // Filters on the parsed id; a malformed id string throws instead of returning null.
            MongoCursor<LocationEntity> items = this._repository.Find(Query<AddressEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (items != null && items.Count() > 0)
            {
                List<LocationEntity> list = items.ToList<LocationEntity>();
                return list[0];
            }
            return null;
        }
        /// <summary>
        /// Like GetLocation, a null parentId is turned into the string "null".
        /// </summary>
        public bool LocationExist(string parentId, string location)
        {
            // True for one or more matching nodes, so duplicates under one parent still report a
            // plain true.
            MongoCursor<LocationEntity> items = this._repository.Find(Query.And(Query.EQ("ParentId", parentId == null ? "null" : parentId),
                 Query.EQ("Location", location)));

            if (items != null && items.Count() > 0)
            {
                return true;
            }
            return false;

        }

        public List<LocationEntity> GetLocations()
        {

            // All nodes come back unsorted, or null when the collection is empty.
            MongoCursor<LocationEntity> items = this._repository.Collection.FindAll();
            if (items != null && items.Count() > 0)
            {
                List<LocationEntity> list = items.ToList<LocationEntity>();
                return list;
            }
            return null;
        }
        public List<LocationEntity> GetLocationsByLocation(string location)
        {
            // A null name returns null, but a name with no matches returns an empty list. Matches
            // come from every parent, so the same name in several branches gives several nodes.
            if (location == null)
                return null;
            MongoCursor<LocationEntity> items = this._repository.Find(Query.EQ("Location",  location));
            List<LocationEntity> list=new List<LocationEntity>();
            if (items != null && items.Count() > 0)
            {
                list = items.ToList<LocationEntity>();
                
            }
            return list;
        }

    }
}
