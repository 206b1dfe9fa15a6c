#region

using MongoDB.Bson;

#endregion

namespace MiraLin.Entity
{
    /// <summary>
    /// Common base giving every stored document an ObjectId key.
    /// </summary>
    public abstract class MongoEntity
    {
        /// <summary>
        ///   Get or set id.
        /// </summary>
        /// <value> The id. </value>
        public ObjectId Id { get; set; }
    }
}
