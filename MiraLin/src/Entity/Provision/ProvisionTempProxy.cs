/*
 * Manages device provisioning templates, each a model plus an ordered list of parameter items, in
 * a collection reached through the MongoProxy base and a MongoRepository. Callers add and delete
 * templates in batches, save single templates, and read them all newest first, by ObjectId or by
 * exact TempName. Reads return null rather than an empty list when nothing matches.
 * GetProvisionTempByName builds on GetProvisionTempsByName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MiraLin.Data;

namespace MiraLin.Entity.Provision
{
    public class ProvisionTempProxy : MongoProxy
    {
        private MongoRepository<ProvisionTempEntity> _repository = null;

        /// <summary>
        /// ownerId goes only to the base constructor; none of the queries below filter on OwnerId
        /// themselves.
        /// </summary>
        public ProvisionTempProxy(string ownerId)
            : base(ProvisionTempEntity.CollectionName, ownerId)
        {
            // CollectionName here resolves to the inherited member, not to
            // ProvisionTempEntity.CollectionName, which would need the type prefix.
            _repository = new MongoRepository<ProvisionTempEntity>(CollectionName);
        }

        /// <summary>
        /// 批量添加配置模板
        /// </summary>
        /// <param name="provTempList"></param>
        public void AddProvisionTemps(List<ProvisionTempEntity> provTempList)
        {
            // All templates are sent in one batch insert call.
            _repository.Collection.InsertBatch(provTempList);
        }

        /// <summary>
        /// 批量删除配置模板
        /// </summary>
        /// <param name="ids"></param>
        public void DeleteProvisionTemps(List<string> ids)
        {
            // Every id must parse as an ObjectId; all matching templates are then removed with one
            // $in query.
            List<ObjectId> objIds = new List<ObjectId>();

            foreach (string id in ids)
            {
                objIds.Add(new ObjectId(id));
            }

            IMongoQuery query = Query<ProvisionTempEntity>.In(x => x.Id, objIds);
            _repository.Collection.Remove(query);
        }

        /// <summary>
        /// 更新配置模板
        /// </summary>
        /// <param name="provTemp"></param>
        public void UpdateProvisionTemp(ProvisionTempEntity provTemp)
        {
            _repository.Save(provTemp);
        }

        /// <summary>
        /// 查询所有配置模板
        /// </summary>
        /// <returns></returns>
        public List<ProvisionTempEntity> GetProvisionTemps()
        {
            // Returns every template, newest CreateTime first, with no paging.
            MongoCursor<ProvisionTempEntity> dbCursor = _repository.Collection.FindAll().SetSortOrder(SortBy.Descending("CreateTime"));

            if (dbCursor != null && dbCursor.Count() > 0)
            {
                List<ProvisionTempEntity> provTempList = dbCursor.ToList();
                return provTempList;
            }

            return null;
        }

        /// <summary>
        /// 根据模板ID查询模板
        /// </summary>
        /// <returns></returns>
        public ProvisionTempEntity GetProvisionTemp(string id)
        {
            MongoCursor<ProvisionTempEntity> dbCursor = _repository.Find(Query<ProvisionTempEntity>.EQ(x => x.Id, new ObjectId(id)));

            if (dbCursor != null && dbCursor.Count() > 0)
            {
                List<ProvisionTempEntity> provTempList = dbCursor.ToList();
                return provTempList[0];
            }

            return null;
        }

        /// <summary>
        /// 根据模板名称查询模板
        /// </summary>
        /// <returns></returns>
        public List<ProvisionTempEntity> GetProvisionTempsByName(string tempName)
        {
            // This is an exact, case-sensitive match on TempName. Several templates may share a
            // name, so a list is returned.
            var query = Query.EQ("TempName", tempName);
            MongoCursor<ProvisionTempEntity> dbCursor = _repository.Find(query);

            if (dbCursor != null && dbCursor.Count() > 0)
            {
                List<ProvisionTempEntity> provTempList = dbCursor.ToList();
                return provTempList;
            }

            return null;
        }

        /// <summary>
        /// 根据模板名称查询模板
        /// </summary>
        /// <returns></returns>
        public ProvisionTempEntity GetProvisionTempByName(string tempName)
        {
            // Takes the first of possibly several templates with the same name. No sort is
            // applied, so which one comes first follows the server's natural order.
            List<ProvisionTempEntity> temps = GetProvisionTempsByName(tempName);

            if (temps != null)
            {
                if (temps.Count > 0)
                {
                    return temps[0];
                }
            }

            return null;
        }       
    }
}
