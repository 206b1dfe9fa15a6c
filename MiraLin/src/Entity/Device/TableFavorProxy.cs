/*
 * Reads and writes per-owner table column preferences through a MongoRepository. Adding first
 * deletes the owner's earlier records for the same table names, so each table keeps only its
 * newest layout. Lookups return null instead of an empty list when nothing matches, and a null
 * owner in GetFavors returns every owner's records.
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
    public class TableFavorProxy
    {
        private MongoRepository<TableFavorEntity> _repository = null;

        public TableFavorProxy()
        {
            _repository = new MongoRepository<TableFavorEntity>(TableFavorEntity.CollectionName);
        }

        public void AddFavors(List<TableFavorEntity> favorList)
        {
            List<string> tables = new List<string>();
            foreach (TableFavorEntity item in favorList)
            {
                tables.Add(item.TableName);
            }

            // The owner is taken from the first item only, so every item should share it; an empty
            // list throws on favorList[0] before anything is removed. With items for owner A on
            // tables "x" and "y", only A's old "x" and "y" records are deleted.
            _repository.Collection.Remove(Query.And(
                Query.EQ("OwnerId", favorList[0].OwnerId),
                Query.In("TableName", tables.ConvertAll(x => (BsonValue)x))));
            _repository.Collection.InsertBatch<TableFavorEntity>(favorList);
        }

        public TableFavorEntity GetFavorByTableName(string ownerId, string tableName)
        {
            MongoCursor<TableFavorEntity> cursor = _repository.Find(Query.And(
                Query.EQ("OwnerId", ownerId),
                Query.EQ("TableName", tableName)));
            if (null != cursor)
            {
                if (cursor.Count() > 0L)
                {
                    List<TableFavorEntity> favorList = cursor.ToList();
                    // No sort is applied, so if duplicates exist, which one is returned is not
                    // fixed.
                    return favorList[0];
                }
            }
            return null;
        }

        public void DeleteFavors(List<string> ids)
        {
            List<ObjectId> oids = new List<ObjectId>();
            foreach (String id in ids)
            {
                oids.Add(new ObjectId(id));
            }

            // Removes by id regardless of owner; a malformed id throws during conversion, before
            // anything is removed.
            IMongoQuery query = Query<TableFavorEntity>.In(x => x.Id, oids);
            _repository.Collection.Remove(query);
        }

        public void UpdateFavors(List<TableFavorEntity> favorList)
        {
            // Each record is saved separately, replacing the stored document with the same Id.
            foreach (TableFavorEntity ft in favorList)
            {
                _repository.Save(ft);
            }
        }

        public List<TableFavorEntity> GetFavors(string ownerId)
        {
            MongoCursor<TableFavorEntity> cursor = null;
            if (null != ownerId)
                cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            else
                cursor = _repository.Collection.FindAll();

            if (null != cursor)
            {
                if (cursor.Count() > 0L)
                {
                    List<TableFavorEntity> favorList = cursor.ToList();
                    return favorList;
                }
            }
            return null;
        }
    }
}
