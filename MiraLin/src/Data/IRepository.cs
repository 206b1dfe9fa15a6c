using MongoDB.Driver;
using MongoDB.Bson;
using MiraLin.Entity;

namespace MiraLin.Data
{
    /// <summary>
    /// Represent the repository with crud function
    /// </summary>
    public interface IRepository<T> where T : MongoEntity
    {
        /// <summary>
        /// Insert an entity
        /// </summary>
        /// <param name="entity">The entity to insert</param>
        void Insert(T entity);
        /// <summary>
        /// Delete an entity by the specified id.
        /// </summary>
        /// <param name="id">The specified id.</param>
        void Delete(string id);
        /// <summary>
        /// Update an entity to database by the specified query, update, and default options
        /// </summary>
        /// <param name="query">The specified query.</param>
        /// <param name="update">The specified update.</param>
        void Update(IMongoQuery query, IMongoUpdate update);
        /// <summary>
        /// Save an entity to database.
        /// </summary>
        /// <param name="entity">The specified entity to save.</param>
        void Save(T entity);
        /// <summary>
        /// Find an entity by the specified id.
        /// </summary>
        /// <param name="id">The specified id.</param>
        /// <returns>The entity found.</returns>
        T FindOne(string id);
        /// <summary>
        /// Find all entities that match the specified query.
        /// </summary>
        /// <param name="query">The specified query.</param>
        /// <returns>All entities that match the specified query.</returns>
        MongoCursor<T> Find(IMongoQuery query);
        /// <summary>
        /// Exposes the underlying collection so callers can run queries the interface does not
        /// cover.
        /// </summary>
        MongoCollection<T> Collection { get; }
    }
}
