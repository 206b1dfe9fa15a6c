/*
 * Keeps, for each agent id, a list of linked address ids, with batch add, save, batch delete and
 * lookup by record id or by agent id. Each method that takes an argument returns quietly when it
 * is null or empty, so missing input raises no error.
 */
using System; using System.Collections.Generic; using MongoDB.Bson; using MongoDB.Driver; using MongoDB.Driver.Builders; using System.Linq;
namespace MiraLin.Entity.Location
{
    public class POAEntity : MongoEntity
    {
        public string AgentId { get; set; }
        public List<string> AddressIds { get; set; }
        public string CreateTime { get; set; }
        public POAEntity() { }
        public static string CollectionName = "permissionofagent";public string IdString { get{ return Id.ToString(); } }
    }
}
namespace MiraLin.Entity.Location
{
    public class POAProxy
    {
        private MiraLin.Data.MongoRepository<POAEntity> _repository = null;
        public POAProxy() { _repository = new MiraLin.Data.MongoRepository<POAEntity>(POAEntity.CollectionName); }
        public void AddPOAs(List<POAEntity> poaList)
        {
            if (poaList == null || poaList.Count == 0)
                return;
            _repository.Collection.InsertBatch(poaList);
        }
        public void UpdatePOA(POAEntity poaEntity)
        {
            if (poaEntity == null)
                return;
            _repository.Save(poaEntity);
        }
        public void DeletePOAs(List<string> ids)
        {
            if (ids == null || ids.Count == 0)
                return;
            List<ObjectId> reqIds = new List<ObjectId>();
            foreach (string id in ids)
            {
                // A non-empty id that is not a 24-digit hex string makes the ObjectId constructor
                // throw here, before anything is removed.
                reqIds.Add(new ObjectId(id));
            }
            IMongoQuery query = Query<POAEntity>.In(x => x.Id, reqIds);
            _repository.Collection.Remove(query);
        }
        public POAEntity GetPOAById(string id)
        {
            if (id == null || id.Trim().Length == 0)
                return null;
            // A whitespace-only id has already returned null above; any other malformed id throws
            // here.
            IMongoQuery query = Query<POAEntity>.EQ(x => x.Id, new ObjectId(id));
            MongoCursor<POAEntity> cursor = _repository.Find(query);
            if (cursor != null && cursor.Count() > 0)
            {
                List<POAEntity> userList = cursor.ToList();
                return userList[0];
            }
            return null;
        }
        public POAEntity GetPOAByAgentId(string agentId)
        {
            if (agentId == null || agentId.Trim().Length == 0)
                return null;
            // If several records share an agent id, only the first one the query returns is given
            // back, in no set order.
            MongoCursor<POAEntity> cursor = _repository.Find(Query.EQ("AgentId", agentId));
            if (cursor != null && cursor.Count() > 0)
            {
                List<POAEntity> areaList = cursor.ToList();
                if (areaList != null && areaList.Count > 0)
                {
                    return areaList[0];
                }
            }
            return null;
        }
    }
}
