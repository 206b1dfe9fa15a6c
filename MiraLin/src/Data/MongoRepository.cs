using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MongoDB.Bson;
using MiraLin.Entity;

namespace MiraLin.Data
{
    /// <summary>
    /// Generic CRUD repository over one named collection; every call goes through the handler built
    /// in the constructor, so T must derive from MongoEntity to expose Id.
    /// </summary>
    public class MongoRepository<T> : IRepository<T> where T : MongoEntity
    {
        #region Members
        private MongoDbHandler<T> _mongoDbHandler = null;
        #endregion
        #region constructor function
        /// <summary>
        /// Create a repository by the specified collection name.
        /// </summary>
        /// <param name="collectionName">The specified collection's name.</param>
        /// <exception cref="ArgumentNullException">Thrown when the parameter collectionName is null or empty.</exception>
        public MongoRepository(string collectionName)
        {
            // Whitespace-only names are rejected too, since Trim leaves an empty string.
            if (null == collectionName || collectionName.Trim().Length == 0)
                throw new ArgumentNullException("Collection name can't be empty.");
            // The handler is created once per repository and reused for every operation below.
            _mongoDbHandler = new MongoDbHandler<T>(collectionName);
        }
        #endregion
        #region Methods

        /// <summary>
        /// Insert an entity
        /// </summary>
        /// <param name="entity">The entity to insert</param>
        public virtual void Insert(T entity)
        {
            _mongoDbHandler.Collection.Insert(entity);
        }
        /// <summary>
        /// Delete an entity by the specified id.
        /// </summary>
        /// <param name="id">The specified id.</param>
        public virtual void Delete(string id)
        {
            // new ObjectId throws on a string that is not a valid ObjectId hex form, so a
            // malformed id fails here before any remove is sent.
            IMongoQuery query = Query<T>.EQ(x => x.Id, new ObjectId(id));
            // Removes every document matching the query; with the Id filter that is at most one.
            _mongoDbHandler.Collection.Remove(query);
        }
        /// <summary>
        /// Update an entity to database by the specified query, update, and default options
        /// </summary>
        /// <param name="query">The specified query.</param>
        /// <param name="update">The specified update.</param>
        public virtual void Update(IMongoQuery query, IMongoUpdate update)
        {
            // Uses default update options, so only the first matching document is changed and no
            // upsert happens.
            _mongoDbHandler.Collection.Update(query, update);
        }
        /// <summary>
        /// Save an entity to database.
        /// </summary>
        /// <param name="entity">The specified entity to save.</param>
        public virtual void Save(T entity)
        {
            // Save inserts when the entity has no Id and replaces the whole document when it does.
            _mongoDbHandler.Collection.Save(entity);
        }
        /// <summary>
        /// Find an entity by the specified id.
        /// </summary>
        /// <param name="id">The specified id.</param>
        /// <returns>The entity found.</returns>
        public virtual T FindOne(string id)
        {
            // Returns null when no document has this id; a malformed id throws as in Delete.
            return _mongoDbHandler.Collection.FindOneById(new ObjectId(id));
        }
        /// <summary>
        /// Find all entities that match the specified query.
        /// </summary>
        /// <param name="query">The specified query.</param>
        /// <returns>All entities that match the specified query.</returns>
        public virtual MongoCursor<T> Find(IMongoQuery query)
        {
            // The cursor is lazy; the query runs only when it is enumerated.
            return _mongoDbHandler.Collection.Find(query);
        }

        /// <summary>
        /// Counts every document in the collection, with no filter.
        /// </summary>
        public long CollectionCount()
        {
            return _mongoDbHandler.Collection.Count();
        }
        #endregion
        #region properties
        /// <summary>
        /// Exposes the raw collection for operations the repository does not wrap.
        /// </summary>
        public MongoCollection<T> Collection
        {
            get
            {
                return _mongoDbHandler.Collection;
            }
        }
        #endregion
    }
}
