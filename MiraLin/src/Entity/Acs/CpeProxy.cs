/*
 * Stores and fetches CPE connection records in the collection named by CpeEntity.CollectionName.
 * Inserting first removes records with the same Mac, and lookup by Mac returns the first match.
 * The three-argument GetCpes reads one page, filtered by owner, or across all owners when ownerId
 * is null. The one-argument overload calls it repeatedly to gather every page. Updates go through
 * the repository's Save, one record at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Acs
{
    public class CpeProxy
    {
        private MongoRepository<CpeEntity> _repository = null;

        public CpeProxy()
        {
            _repository = new MongoRepository<CpeEntity>(CpeEntity.CollectionName);
        }


        /// <summary>
        /// 添加方法
        /// </summary>
        public void AddCpe(CpeEntity cpe)
        {
            // Removing every record with this Mac before inserting keeps one record per Mac for
            // CPEs added through this method.
            this._repository.Collection.Remove(Query.EQ("Mac", cpe.Mac));
            _repository.Insert(cpe);
        }

        /// <summary>
        /// 删除方法
        /// </summary>
        public void DeleteCpes(List<string> ids)
        {
            List<ObjectId> id_list = new List<ObjectId>();
            foreach (string id in ids)
            {
                id_list.Add(new ObjectId(id));
            }

            IMongoQuery imq = Query<CpeEntity>.In(x => x.Id, id_list);
            this._repository.Collection.Remove(imq);
        }
        /// <summary>
        /// 获取设备列表，如果没有ownerId,就根据分页信息返回所有系统中的设备列表，方便管理
        /// </summary>
        /// <param name="ownerId">账户的唯一ID,当为null时，就返回全部账户下的设备（后台管理设备）</param>
        /// <param name="page">分页页数</param>
        /// <param name="limit">每页的数据量</param>
        public List<CpeEntity> GetCpes(string ownerId, int page, int limit = 100)
        {
            MongoCursor<CpeEntity> cursor = null;
            // Page numbers start at zero: page 3 with limit 100 skips 300 records and returns at
            // most the next 100.
            int offset = page * limit;
            if (ownerId != null)
            {
                cursor = _repository.Find(Query.EQ("OwnerId", ownerId)).SetLimit(limit).SetSkip(offset);

            }
            else
            {
                cursor = _repository.Collection.FindAll().SetLimit(limit).SetSkip(offset);

            }
            if (cursor != null && cursor.Count() > 0)
            {
                List<CpeEntity> temp = cursor.ToList<CpeEntity>();

                return temp;
            }
            return null;
        }
        public List<CpeEntity> GetCpes(string ownerId)
        {
            int page = 0;
            int limit = 2000;
            List<CpeEntity> allCpes = GetCpes(ownerId, page, limit);
            // Pages of 2000 are fetched until one comes back short or null. For example, 4500
            // matches give pages of 2000, 2000 and 500, and the loop stops after the third. If the
            // first page already has fewer than 2000 records it is returned as is, and no match at
            // all gives null.
            if (allCpes != null && allCpes.Count == limit)
            {
                bool isCpesFull = false;
                while (!isCpesFull)
                {
                    page++;
                    List<CpeEntity> cpes = GetCpes(ownerId, page, limit);
                    if (cpes != null)
                    {
                        allCpes.AddRange(cpes);
                        isCpesFull = cpes.Count != limit;
                    }
                    else
                    {
                        isCpesFull = true;
                    }

                }
            }

            return allCpes;
        }
        /// <summary>
        /// 更新Cpe
        /// </summary>
        public void UpdateCpe(CpeEntity cpe)
        {
            _repository.Save(cpe);            
        }

        /// <summary>
        /// 批量更新cpe方法
        /// </summary>
        /// <param name="cpeList">Cpe列表记录</param>
        public void UpdateCpes(List<CpeEntity> cpeList)
        {
            foreach (CpeEntity cpe in cpeList)
            {
                _repository.Save(cpe);
            }
        }
        /// <summary>
        /// 根据Mac获取某一特定的Cpe
        /// </summary>
        /// <param name="mac">Cpe的Mac</param>
        public CpeEntity GetCpe(string mac)
        {
            // A null, empty or all-blank Mac returns null without querying.
            if (mac == null || mac.Trim().Length == 0)
                return null;

            MongoCursor<CpeEntity> cursor = _repository.Find(Query.EQ("Mac", mac));

            List<CpeEntity> cpeList = Utils.GlobalUtils.CursorToList<CpeEntity>(cursor);
            if (cpeList != null && cpeList.Count > 0)
            {
                return cpeList[0];
            }
            return null;
        }
    }




}
