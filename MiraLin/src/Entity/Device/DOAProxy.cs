/*
 * Reads and writes DOAEntity records through a MongoRepository. Lookups by user, owner, MAC or
 * location chain return null when nothing matches. The location-chain queries compare the stored
 * LocationIds array as a whole, order included. GetDOAByAddress instead loads all of the owner's
 * records and filters them in memory by the chain's last id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Driver.Builders;
using MiraLin.Data;
using ICSharpCode.SharpZipLib.Zip;

namespace MiraLin.Entity.Device
{
    public class DOAProxy
    {
        private MongoRepository<DOAEntity> _repository = null;

        public DOAProxy()
        {
            _repository = new MongoRepository<DOAEntity>(DOAEntity.CollectionName);
        }

        public void AddDOAs(List<DOAEntity> doaList)
        {
            _repository.Collection.InsertBatch<DOAEntity>(doaList);
        }

        public DOAEntity GetDOAByUserId(string userId)
        {
            // No sort is applied, so when a user has several records, which one comes first is not
            // fixed.
            MongoCursor<DOAEntity> cursor = _repository.Find(Query.EQ("UserId", userId));
            if (null != cursor)
            {
                if (cursor.Count() > 0)
                {
                    List<DOAEntity> doaList = cursor.ToList();
                    return doaList[0];
                }
            }
            return null;

        }

        public List<DOAEntity> GetDOAByUserIds(List<string> userIds)
        {
            if (null == userIds || userIds.Count == 0)
                return null;
            // A null or empty list returns null before querying; otherwise a record matches when
            // its UserId equals any listed id.
            MongoCursor<DOAEntity> cursor = _repository.Find(Query.In("UserId", userIds.ConvertAll<BsonValue>(x => (BsonValue)x)));
            if (null != cursor && cursor.Count() > 0L)
            {
                return cursor.ToList();
            }
            return null;
        }

        public List<DOAEntity> GetDOAByUser(string ownerId)
        {
            // This runs the same OwnerId query as GetDOAsByOwnerId and gives the same result.
            MongoCursor<DOAEntity> cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            if (null != cursor && cursor.Count() > 0L)
            {
                List<DOAEntity> doaList = cursor.ToList();
                return doaList;
            }
            return null;
        }

        public List<DOAEntity> GetDOAsByOwnerId(string ownerId)
        {
            MongoCursor<DOAEntity> cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            if (null != cursor && cursor.Count() > 0L)
            {
                List<DOAEntity> doaList = cursor.ToList();
                return doaList;
            }
            return null;
        }

        public DOAEntity GetDOAByLocationIds(string ownerId, LinkedList<string> locationIds)
        {
            List<DOAEntity> doaList = GetDOAsByLocationIds(ownerId, locationIds);
            if (null != doaList && doaList.Count > 0)
                return doaList[0];
            return null;
        }

        public List<DOAEntity> GetDOAsByLocationIds(string ownerId, LinkedList<string> locationIds)
        {
            // A null locationIds makes ToArray throw before any query runs.
            BsonArray array = new BsonArray();
            array.AddRange(locationIds.ToArray());

            // An equality test against an array matches only the same elements in the same order:
            // ["a","b"] matches a stored ["a","b"] but not ["a","b","c"] or ["b","a"].
            MongoCursor<DOAEntity> cursor = _repository.Find(Query.And(
                Query.EQ("OwnerId", ownerId),
                Query.EQ("LocationIds", array)));
            if (null != cursor && cursor.Count() > 0L)
            {
                List<DOAEntity> doaList = cursor.ToList();
                return doaList;
            }
            return null;
        }

        public List<DOAEntity> GetDOAsByMacs(string ownerId, List<string> macs)
        {
            // A null owner or a null or empty MAC list returns null without querying.
            if (null == ownerId || null == macs || macs.Count == 0)
                return null;
            List<BsonValue> macValues = macs.ConvertAll<BsonValue>(x => BsonValue.Create(x));
            List<IMongoQuery> query = new List<IMongoQuery>();
            query.Add(Query.EQ("OwnerId", ownerId));
            // A record matches when any given MAC appears in either its EGS list or its phone
            // list.
            query.Add(Query.Or(
                Query.In("EgsMacList", macValues),
                Query.In("PhoneMacList", macValues)));
            MongoCursor<DOAEntity> cursor = _repository.Find(Query.And(query));
            if (null != cursor && cursor.Count() > 0L)
                return cursor.ToList<DOAEntity>();
            return null;
        }

        public void DeleteDOAByLocationIds(string ownerId, LinkedList<string> locationIds)
        {
            BsonArray array = new BsonArray();
            array.AddRange(locationIds.ToArray());

            // Removes every record of the owner whose chain is exactly this array, using the same
            // matching as GetDOAsByLocationIds.
            _repository.Collection.Remove(Query.And(
                Query.EQ("OwnerId", ownerId),
                Query.EQ("LocationIds", array)));
        }

        public void DeleteDOAs(List<string> ids)
        {
            List<ObjectId> oids = new List<ObjectId>();
            foreach (String id in ids)
            {
                oids.Add(new ObjectId(id));
            }

            // Removes by id regardless of owner; a malformed id throws while ids are converted,
            // before anything is removed.
            IMongoQuery query = Query<DOAEntity>.In(x => x.Id, oids);
            _repository.Collection.Remove(query);
        }

        public void DeleteDOAByUserId(string userId)
        {
            _repository.Collection.Remove(Query.EQ("UserId", userId));
        }

        public void UpdateDOAs(List<DOAEntity> doaList)
        {
            // Each record is saved separately, so if one fails, the records saved before it stay
            // written.
            foreach (DOAEntity doa in doaList)
            {
                _repository.Save(doa);
            }
        }

        public List<DOAEntity> GetDOAByAddress(string ownerId, LinkedList<string> addressLocationIds)
        {
            // An empty address returns null, as does an owner with no records; if the owner has
            // records but none match, the result is an empty list.
            if (null == addressLocationIds || addressLocationIds.Count == 0)
                return null;
            List<DOAEntity> doaList = GetDOAsByOwnerId(ownerId);
            if (null == doaList)
                return null;
            List<DOAEntity> retList = new List<DOAEntity>();
            foreach (DOAEntity doa in doaList)
            {
                // Only the chain's last id is checked, anywhere in the stored chain: for an
                // address ["city","street","bldg"], any record whose LocationIds contains "bldg"
                // is kept.
                if (doa.LocationIds.Contains(addressLocationIds.LastOrDefault()))
                    retList.Add(doa);
            }
            return retList;
        }
    }
}
