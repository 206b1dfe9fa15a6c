/*
 * Reads and writes the fdmp MongoDB collection. Each FdmpEntity holds an owner id, a MAC address
 * and that node's IP settings. FdmpProxy opens one repository on the collection in its
 * constructor, and each method works through it. Lookups by MAC or owner return null rather than
 * an empty result when nothing matches, deletes take id strings, and updates find the document by
 * its Mac value.
 */
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiraLin.Entity.Fdmp
{
    public class FdmpEntity : MongoEntity
    {
        public static string CollectionName = "fdmp";

        public string OwnerId { get; set; }

        /// <summary>
        /// mac
        /// </summary>
        public string Mac { get; set; }
        public string Ip { get; set; }
        public string Netmask { get; set; }
        public string Gateway { get; set; }
        public string Dns { get; set; }

        public string CreateTime { get; set; }

    }
    public class FdmpProxy
    {
        MongoRepository<FdmpEntity> _repository = null;

        public FdmpProxy()
        {
            _repository = new MongoRepository<FdmpEntity>(FdmpEntity.CollectionName);
        }

        public FdmpEntity GetFdmpByMac(string mac)
        {
            // Exact, case-sensitive match on Mac; if several documents share a MAC, the first one
            // the server returns is used.
            var fdmpList = _repository.Find(Query.EQ("Mac", mac));
            if (fdmpList != null && fdmpList.Count() > 0)
            {
                var fdmp = fdmpList.ToList();
                return fdmp[0];
            }
            else return null; //没查到
        }

        public List<FdmpEntity> GetFdmps(string ownerId)
        {
            MongoCursor<FdmpEntity> fdmps=null;
            // A null ownerId returns every document; any other value, including an empty string,
            // is matched exactly.
            if (ownerId == null)//表示查询所有的人员下的fdmp
            {
                fdmps = _repository.Collection.FindAll();
            }
            else
            {
                fdmps = _repository.Find(Query.EQ("OwnerId", ownerId));
            }

            if (fdmps != null && fdmps.Count() > 0)
            {
                var fdmp = fdmps.ToList();
                return fdmp;
            }
            else return null; //没查到
        }

        public void DeleteFdmps(List<string> ids)
        {
            List<ObjectId> list = new List<ObjectId>();
            foreach (var id in ids)
            {
                // A string that is not a valid 24-digit hex ObjectId throws here, before Remove
                // runs, so one bad id means nothing is deleted.
                list.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<FdmpEntity>.In(x => x.Id, list);

            _repository.Collection.Remove(query);
        }

        public void AddFdmp(FdmpEntity fdmp)
        {
            _repository.Insert(fdmp);
        }

        public void UpdateFdmp(FdmpEntity fdmp)
        {
            // Only the four network fields are set; OwnerId, CreateTime and Mac itself keep their
            // stored values.
            _repository.Update(Query.EQ("Mac", fdmp.Mac), Update.Set("Ip", fdmp.Ip).Set("Netmask", fdmp.Netmask).Set("Gateway", fdmp.Gateway).Set("Dns", fdmp.Dns));
        }
    }
}
