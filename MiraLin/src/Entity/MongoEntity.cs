#region

using MongoDB.Bson;
using System.Web.Script.Serialization;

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
        /// <remarks> Pages read the IdString members; Mono's JavaScriptSerializer would write an
        /// ObjectId as a bare, unquoted value, which is not JSON. </remarks>
        [ScriptIgnore]
        public ObjectId Id { get; set; }
    }
}
