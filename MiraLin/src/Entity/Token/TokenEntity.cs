#region

using MongoDB.Bson;

#endregion

namespace MiraLin.Entity.Token
{
    /// <summary>
    /// Token stored in one shared "token" collection, not split by owner.
    /// </summary>
    public class TokenEntity : MongoEntity
    {
        /// <summary>
        ///   The collection name.
        /// </summary>
        public static string CollectionName = "token";

        /// <summary>
        ///   Initializes a new instance of the <see cref="TokenEntity" />
        ///   class.
        /// </summary>
        public TokenEntity()
        {

        }
        /// <summary>
        ///   Get or set the user id.
        /// </summary>
        /// <value> The user id. </value>
        public string UserId { get; set; }

        /// <summary>
        ///   Get or set the token type.
        /// </summary>
        /// <value> The token type. </value>
        public TokenType Type { get; set; }

        /// <summary>
        ///   Get or set the token value.
        /// </summary>
        /// <value> The token value. </value>
        public string Value { get; set; }

        /// <summary>
        ///   Get or set the time stamp.
        /// </summary>
        /// <value> The time stamp. </value>
        public long Timestamp { get; set; }

        /// <summary>
        ///   Get id string.
        /// </summary>
        /// <value> The id string.. </value>
        public string IdString
        {
            // Hex form of the ObjectId for callers passing ids as strings.
            get { return Id.ToString(); }
        }
    }
}
