#region

using System.Collections.Generic;
using MiraLin.Data;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

#endregion

namespace MiraLin.Entity.User
{
    /// <summary>
    /// User stored in the per-owner "user" collection; fields are matched by name in string queries
    /// elsewhere.
    /// </summary>
    public class UserEntity : MongoEntity
    {
        /// <summary>
        ///   The collection name.
        /// </summary>
        public static string CollectionName = "user";

        /// <summary>
        ///   Initializes a new instance of the <see cref="UserEntity" />
        ///   class.
        /// </summary>
        public UserEntity()
        {
        }

        /// <summary>
        ///   Get or set the owner id.
        /// </summary>
        /// <value> The owner id. </value>
        public string OwnerId { get; set; }
        /// <summary>
        ///   Get or set the create time.
        /// </summary>
        /// <value> The create time. </value>
        public string CreateTime { get; set; }

        /// <summary>
        ///   Get or set the user name.
        /// </summary>
        /// <value> The user name. </value>
        public string UserName { get; set; }

        /// <summary>
        ///   Get or set the location ids.
        /// </summary>
        /// <value> The location ids. </value>
        public LinkedList<string> LocationIds { get; set; }

        /// <summary>
        ///   Get or set the phone.
        /// </summary>
        /// <value> The phone. </value>
        public string Phone { get; set; }

        /// <summary>
        ///   Get the id string.
        /// </summary>
        /// <value> The id string. </value>
        public string IdString
        {
            // Hex form of the ObjectId, for callers that pass ids as strings.
            get { return Id.ToString(); }
        }

        /// <summary>
        ///   Get or Set the egsMacList.
        /// </summary>
        /// <value> a list contains Egs Mac. </value>
        public List<string> EgsMacList { get; set; }

        /// <summary>
        ///   Get or Set the phoneMacList.
        /// </summary>
        /// <value> a list contains Phone Mac. </value>
        public List<string> PhoneMacList { get; set; }
    }
}
