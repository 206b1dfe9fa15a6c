/*
 * Holds an address record with its owner, parent and location ids, plus an address text and phone
 * and Egs counts that the caller sets on the object.
 */
using System; using System.Collections.Generic; using MongoDB.Bson; using MongoDB.Driver;
namespace MiraLin.Entity.Location
{
    public class AddressEntity : MongoEntity
    {
        public string OwnerId { get; set; }public string ParentId { get; set; }public LinkedList<string> LocationIds { get; set; }
        public string CreateTime { get; set; }
        public void SetAddress(string addr) { _addr = addr; }public void SetPhoneCount(int count) { _phoneCount = count; }public void SetEgsCount(int count) { _egsCount = count; }
        /// <summary>
        /// These three values have getters only and are set through the Set methods; the driver's
        /// default mapping skips read-only properties, so they are not stored.
        /// </summary>
        private string _addr = null;private int _phoneCount = 0; private int _egsCount = 0; public AddressEntity() { }
        public static string CollectionName = "address";public string IdString { get{ return Id.ToString(); } }public string Address { get{ return _addr; } }public int PhoneCount { get{ return _phoneCount; } }public int EgsCount { get{ return _egsCount; } }
    }
}
