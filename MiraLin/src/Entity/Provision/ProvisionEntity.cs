#region

using System.Collections.Generic;
using MongoDB.Bson;

#endregion

namespace MiraLin.Entity.Provision
{
    /// <summary>
    /// Provision record for one device, grouped under a template by ProvisionTempId and stored per
    /// owner.
    /// </summary>
    public class ProvisionEntity : MongoEntity
    {
        /// <summary>
        ///   The collection name.
        /// </summary>
        public static string CollectionName = "provision";

        /// <summary>
        ///   Initializes a new instance of the <see cref="ProvisionEntity" />
        ///   class.
        /// </summary>
        public ProvisionEntity()
        {
        }

        /// <summary>
        ///   Get or set the owner id.
        /// </summary>
        /// <value> The owner id. </value>
        public string OwnerId { get; set; }


        /// <summary>
        ///   Get or set the Mac.
        /// </summary>
        /// <value> The Mac. </value>
        public string Mac { get; set; }
        /// <summary>
        ///   Get or set the ProvisionTempId.
        /// </summary>
        /// <value> The ProvisionTempId. </value>
        public string ProvisionTempId { get; set; }
        
        /// <summary>
        ///   Get or set the provision list.
        /// </summary>
        /// <value> The provision list. </value>
        public LinkedList<ProvisionItem> ProvisionList { get; set; }

        /// <summary>
        ///   Get or set the dirty flag.
        /// </summary>
        /// <value> The dirty flag. </value>
        public bool IsDirty { get; set; }


        /// <summary>
        ///   Get or set the create timestamp.
        /// </summary>
        /// <value> The create timestamp. </value>
        public string CreateTime { get; set; }
        
        /// <summary>
        ///   Get the id string.
        /// </summary>
        /// <value> The id string. </value>
        public string IdString
        {
            get { return Id.ToString(); }
        }
    }
}
