#region

using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using System.Linq;

#endregion

namespace MiraLin.Entity
{
    /// <summary>
    /// Base for per-owner stores: records live in a collection named by the base name plus the
    /// owner id.
    /// </summary>
    public abstract class MongoProxy
    {
        /// <summary>
        ///   Mongo meta collection name.
        /// </summary>
        private string _metaCollection = null;

        /// <summary>
        ///   Initializes a new instance of the <see cref="MongoProxy" />
        ///   class.
        /// </summary>
        /// <param name="collectionName">
        ///   Mongo collection name
        /// </param>
        /// <param name="ownerId"> Specified owner id. </param>
        public MongoProxy(string collectionName, string ownerId)
        {
            _metaCollection = collectionName;
            OwnerId = ownerId;
            // For example base "user" and owner "42" give collection "user42".
            CollectionName = collectionName + ownerId;
        }

        /// <summary>
        ///   Transfer specify mongo meta data into enterprise data base.
        /// </summary>
        /// <typeparam name="T"> Mongo entity type. </typeparam>
        public void TransferData<T>() where T : MongoEntity
        {
            // Source is the shared base collection, filtered by OwnerId; the target is the owner's
            // own collection.
            var metaRepository = new MongoRepository<T>(_metaCollection);
            var enterpRepository = new MongoRepository<T>(CollectionName);

            var datas = metaRepository.Collection.Find(Query.EQ("OwnerId", OwnerId));
            // Avoids walking an empty cursor; LongCount runs a separate count query.
            if (datas.LongCount() == 0) return;

            foreach (var data in datas)
            {
                // Insert comes before delete, so a failure between them leaves a copy in both
                // collections rather than losing it.
                enterpRepository.Insert(data);
                metaRepository.Delete(data.Id.ToString());
            }
        }

        /// <summary>
        ///   Remove over due data.
        /// </summary>
        /// <typeparam name="T"> The mongo entity. </typeparam>
        /// <param name="overdueDate"> The overdue date. </param>
        public void RemoveOverdueData<T>(string overdueDate) where T : MongoEntity
        {
            var repository = new MongoRepository<T>(CollectionName);
            // CreateTime is compared as a string, so the cutoff must use the same sortable format
            // as stored values.
            repository.Collection.Remove(Query.LT("CreateTime", overdueDate));
        }

        /// <summary>
        ///   Get collection name.
        /// </summary>
        /// <value> The name of the collection. </value>
        public string CollectionName { get; private set; }

        /// <summary>
        ///   Get owner id.
        /// </summary>
        /// <value> The owner id. </value>
        public string OwnerId { get; private set; }
    }
}
