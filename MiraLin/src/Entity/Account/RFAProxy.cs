/*
 * Reads and writes role-to-account records through a repository bound to RFAEntity.CollectionName.
 * Records can be found by string id, by owner, or by owner and permission together, and each
 * single-record getter returns the first match or null. Removal works either from a list of ids or
 * from a list of permission ids, and each call sends one remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Account
{
    public class RFAProxy
    {
        private MongoRepository<RFAEntity> _repository = null;

        public RFAProxy()
        {
            _repository = new MongoRepository<RFAEntity>(RFAEntity.CollectionName);
        }


        /// <summary>
        /// 添加方法
        /// </summary>
        public void AddRFA(RFAEntity rfa)
        {
            _repository.Insert(rfa);
        }

        /// <summary>
        /// 删除方法
        /// </summary>
        public void DeleteRFAs(List<string> ids)
        {
            List<ObjectId> id_list = new List<ObjectId>();
            foreach (string id in ids)
            {
                // Each string must be a valid ObjectId. A malformed one makes the constructor
                // throw before the remove is sent, so nothing is deleted.
                id_list.Add(new ObjectId(id));
            }

            IMongoQuery imq = Query<RFAEntity>.In(x => x.Id, id_list);
            this._repository.Collection.Remove(imq);
        }
        /// <summary>
        /// 删除角色关联账户
        /// </summary>
        public void DeleteRFAsByPermissionId(List<string> permissionIds)
        {
            // The strings are converted to BsonValue so they can form an $in list. Every record
            // whose PermissionId is in that list is removed, whatever its owner.
            this._repository.Collection.Remove(Query.In("PermissionId", permissionIds.ConvertAll<BsonValue>(x => x)));
        }

        public RFAEntity GetRFAById(string id)
        {
            var cursor = _repository.Find(Query<RFAEntity>.EQ(x => x.Id, new ObjectId(id)));
            if (cursor != null && cursor.Count() > 0)
            {
                List<RFAEntity> temp = cursor.ToList<RFAEntity>();

                return temp[0];
            }
            return null;
        }

        public List<RFAEntity> GetRFAs()
        {
            var cursor = _repository.Collection.FindAll();

            List<RFAEntity> RFAList = Utils.GlobalUtils.CursorToList<RFAEntity>(cursor);
            // An empty result is reported as null rather than as an empty list, so callers must
            // check for null.
            if (RFAList != null && RFAList.Count > 0)
            {
                return RFAList;
            }

            return null;
        }
        public RFAEntity GetRFAByPermissionId(string ownerId, string permissionId)
        {
            var cursor = _repository.Find(Query.And(Query.EQ("OwnerId", ownerId), Query.EQ("PermissionId", permissionId)));
            if (cursor != null && cursor.Count() > 0)
            {
                List<RFAEntity> temp = cursor.ToList<RFAEntity>();

                return temp[0];
            }
            return null;
        }
        public RFAEntity GetRFAByOwnerId(string ownerId)
        {
            var cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            if (cursor != null && cursor.Count() > 0)
            {
                List<RFAEntity> temp = cursor.ToList<RFAEntity>();

                return temp[0];
            }
            return null;
        }

        public void UpdateRFA(RFAEntity rfa)
        {
            _repository.Save(rfa);
        }

    }


}
