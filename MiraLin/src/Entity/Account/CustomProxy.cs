/*
 * Wraps a repository over the collection named by CustomEntity.CollectionName and offers insert,
 * lookup by OwnerId and save for customer settings records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Account
{
    public class CustomProxy
    {
        private MongoRepository<CustomEntity> _repository = null;

        public CustomProxy()
        {
            _repository = new MongoRepository<CustomEntity>(CustomEntity.CollectionName);
        }


        /// <summary>
        /// 添加方法
        /// </summary>
        public void AddCustom(CustomEntity custom)
        {
            _repository.Insert(custom);
        }

        public CustomEntity GetCustom(string ownerId)
        {
            var cursor = _repository.Find(Query.EQ("OwnerId", ownerId));
            if (cursor != null && cursor.Count() > 0)
            {
                List<CustomEntity> temp = cursor.ToList<CustomEntity>();

                // Records that share an OwnerId are not told apart: whichever one the cursor
                // yields first is returned, and no match gives null.
                return temp[0];
            }
            return null;
        }

        public void UpdateCustom(CustomEntity custom)
        {
            _repository.Save(custom);
        }

    }


}
