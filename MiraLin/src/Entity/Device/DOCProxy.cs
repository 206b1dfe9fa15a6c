/*
 * Stores device-to-card records keyed by MAC and can attach card details to them. Bind groups the
 * records by owner and passes each group to a CardUtils built for that owner. Adding first removes
 * any stored records with the same MACs, so a MAC keeps only its newest record. Reads return null
 * when nothing matches, except GetDOCsByCardId, which returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Driver.Builders;
using MiraLin.Data;
using ICSharpCode.SharpZipLib.Zip;
using MiraLin.Utils;

namespace MiraLin.Entity.Device
{
    public class DOCProxy
    {
        private MongoRepository<DOCEntity> _repository = null;

        public DOCProxy()
        {
            _repository = new MongoRepository<DOCEntity>(DOCEntity.CollectionName);
        }

        public void AddDOCs(List<DOCEntity> docList)
        {
            List<string> macList = new List<string>();
            foreach (DOCEntity doc in docList)
            {
                macList.Add(doc.Mac);
            }
            // This remove is not limited to an owner, so an incoming MAC replaces that MAC's
            // records under any owner; the remove and the insert are separate calls.
            _repository.Collection.Remove(Query.In("Mac", macList.ConvertAll<BsonValue>(x => (BsonValue)x)));
            _repository.Collection.InsertBatch<DOCEntity>(docList);
        }

        public DOCEntity GetDOCByMac(string mac, bool bind = true)
        {
            MongoCursor<DOCEntity> cursor = _repository.Find(Query.EQ("Mac", mac));
            if (null != cursor)
            {
                if (cursor.Count() > 0L)
                {
                    
                    // With several records for one MAC, the first in server order is used, since
                    // no sort is applied.
                    DOCEntity doc = cursor.FirstOrDefault();
                    if (bind)
                    {
                        // The single record is wrapped in a list so it can go through the same
                        // per-owner binding.
                        Bind(new List<DOCEntity> { doc });
                    }
                    return doc;
                }
            }
            return null;
        }

        public void DeleteDOCs(List<string> ids)
        {
            List<ObjectId> oids = new List<ObjectId>();
            foreach (String id in ids)
            {
                oids.Add(new ObjectId(id));
            }

            // Removes by id regardless of owner; a malformed id throws during conversion, before
            // anything is removed.
            IMongoQuery query = Query<DOCEntity>.In(x => x.Id, oids);
            _repository.Collection.Remove(query);
        }

        public void DeleteDOCsByMac(string mac)
        {
            // A blank MAC is ignored, so it never removes records whose Mac is empty.
            if (null == mac || mac.Trim().Length == 0)
                return;
            _repository.Collection.Remove(Query.EQ("Mac", mac));
        }

        public void UpdateDOCs(List<DOCEntity> docList)
        {
            foreach (DOCEntity doc in docList)
            {
                _repository.Save(doc);
            }
        }

        /// <summary>
        /// A null owner returns all records; binding then uses each record's own owner.
        /// </summary>
        public List<DOCEntity> GetDOCs(string ownerId, bool bind = true)
        {
            MongoCursor<DOCEntity> cursor = null;
            if (null != ownerId)
                cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            else
                cursor = _repository.Collection.FindAll();

            if (null != cursor)
            {
                if (cursor.Count() > 0L)
                {
                    List<DOCEntity> docList = cursor.ToList();
                    if (bind)
                    {
                        Bind(docList);
                    }
                    return docList;
                }
            }
            return null;
        }

        public List<DOCEntity> GetAllDOCs()
        {
            // Same as GetDOCs(null) with binding on: every record, each bound under its own owner.
            MongoCursor<DOCEntity> cursor = _repository.Collection.FindAll();
            if (null != cursor)
            {
                if (cursor.Count() > 0L)
                {
                    List<DOCEntity> docList = cursor.ToList();
                    Bind(docList);
                    return docList;
                }
            }
            return null;
        }
        

        public List<DOCEntity> GetDOCsByCardId(string[] cardIds)
        {
            if (null == cardIds || cardIds.Length == 0)
                return null;
            List<DOCEntity> docList = new List<DOCEntity>();
            MongoCursor<DOCEntity> cursor = null;
            Array.ForEach(cardIds, item =>
            {
                if (!string.IsNullOrEmpty(item))
                {
                    // The pattern is unanchored and case-sensitive and is tested against each list
                    // element, so "12" also matches a stored "A123".
                    cursor = _repository.Collection.Find(Query.Or(
                        Query.Matches("AdminCardIdList", new BsonRegularExpression(Regex.Escape(item))),
                        Query.Matches("GenCardIdList", new BsonRegularExpression(Regex.Escape(item)))
                        ));
                    if (null != cursor && cursor.Count() > 0L)
                    {
                        // A record that matches several of the given card ids is added once for
                        // each, so the result can hold duplicates.
                        docList.AddRange(cursor.ToList());
                    }
                }
            });
            return docList;
        }

        /// <summary>
        /// Card details are looked up under each record's own owner.
        /// </summary>
        private void Bind(List<DOCEntity> docList)
        {
            if (null == docList || docList.Count == 0)
                return;
            // One CardUtils is built per distinct owner rather than per record; records with a
            // null OwnerId form a single group keyed by null.
            foreach (var group in docList.GroupBy(x => x.OwnerId))
            {
                CardUtils cardUtils = new CardUtils(group.Key);
                cardUtils.BindDocCardInfo(group.ToList());
            }
        }
    }
}
