/*
 * Stored record in the deviceofaddress collection that links one user under an owner to device MAC
 * lists and a location-id chain.
 */
using System.Collections.Generic;

namespace MiraLin.Entity.Device
{
    /// <summary>
    /// Device Of Address
    /// </summary>
    public class DOAEntity : MongoEntity
    {
        public static string CollectionName = "deviceofaddress";

        public string OwnerId { get; set; }
        public string UserId { get; set; }
        public List<string> EgsMacList { get; set; }
        public List<string> PhoneMacList { get; set; }
        /// <summary>
        /// Order matters, because DOAProxy compares the whole chain and reads its last id.
        /// </summary>
        public LinkedList<string> LocationIds { get; set; }
        public string CreateTime { get; set; }

        public DOAEntity()
        {
        }
    }
}
