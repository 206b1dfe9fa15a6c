/*
 * Reads and writes RenviraClientEntity records through one MongoRepository per proxy instance;
 * unlike AccountProxy, there is no shared singleton. Lookups by owner or SIP port return the first
 * match or null, and deletes by owner or username remove every matching record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Account
{
    public class RenviraClientProxy
    {
        private MongoRepository<RenviraClientEntity> _repository = null;

        public RenviraClientProxy()
        {
            _repository = new MongoRepository<RenviraClientEntity>(RenviraClientEntity.CollectionName);
        }

        //添加fdmsclient记录
        public void AddRenviraClient(RenviraClientEntity renviraClient)
        {
            // Inserts without checking for an existing record with the same owner or SIP port, so
            // later lookups can find several records and return only the first.
            _repository.Insert(renviraClient);
        }

        //获取fdmsClient通过ownerId
        public RenviraClientEntity GetRenviraClient(string ownerId)
        {
            var ret = _repository.Find(Query.EQ("OwnerId", ownerId));
            if (ret != null && ret.Count() > 0)
            {
                List<RenviraClientEntity> fsEntity = ret.ToList();

                // When several records share this OwnerId, only the first one the server returns
                // is used.
                RenviraClientEntity et = fsEntity[0];
                return et;
            }
            return null;
        }

        //获取fdmsClient通过sip端口
        public RenviraClientEntity GetRenviraClientBySipPort(int sipPort)
        {
            var ret = _repository.Find(Query.EQ("SipPort", sipPort));
            if (ret != null && ret.Count() > 0)
            {
                List<RenviraClientEntity> fsEntity = ret.ToList();

                RenviraClientEntity et = fsEntity[0];
                return et;
            }
            return null;
        }

        //获取所有的fdms client
        public List<RenviraClientEntity> GetRenviraClients()
        {
            // Returns null rather than an empty list when the collection is empty.
            var ret = _repository.Collection.FindAll();
            if (ret != null && ret.Count() > 0)
            {
                var retList = ret.ToList();
                return retList;
            }
            return null;
        }
        
        //删除记录
        public void DeleteRenviraClient(string ownerId)
        {
            // Removes every record with this OwnerId and does nothing when none exists.
            _repository.Collection.Remove(Query.EQ("OwnerId", ownerId));
        }

        //删除记录
        public void DeleteRenviraClientByUsername(string username)
        {
            _repository.Collection.Remove(Query.EQ("Username", username));
        }
    }
}
