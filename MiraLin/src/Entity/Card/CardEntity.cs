/*
 * Defines the record shapes stored in MongoDB for cards: a relation record that links an owner to
 * a card index and card id, and two fuller card records with name, status, department, position
 * and a list of location ids. Each class names its collection in a static CollectionName and
 * exposes the inherited Id as text through IdString. The two fuller records also keep an address
 * that can be set only through SetAddress and read back through Address. CardRelProxy reads and
 * writes the relation records.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;

namespace MiraLin.Entity.Card
{
    public class CardRelEntity : MongoEntity
    {
        public static string CollectionName = "cardrelate";
        public CardRelEntity()
        {
        }
        /// <summary>
        /// Text form of the inherited Id, so callers can pass it back to lookups such as
        /// CardRelProxy.GetCardRelById, which parses it into an ObjectId again.
        /// </summary>
        public string IdString
        {
            get { return this.Id.ToString(); }
        }
        public string OwnerId { get; set; }
        public string CardIdx { get; set; }
        public string CardId { get; set; }
        public string CreateTime { get; set; }
    }

    public class AdminCardEntity : MongoEntity
    {
        public static string CollectionName = "admincard";
        /// <summary>
        /// Starts as null and changes only through SetAddress, because Address has no setter of its
        /// own.
        /// </summary>
        private string _addr = null;

        public AdminCardEntity()
        {
        }

        public string IdString
        {
            get { return this.Id.ToString(); }
        }
        public string OwnerId { get; set; }
        public LinkedList<string> LocationIds { get; set; }
        public void SetAddress(string address)
        {
            _addr = address;
        }
        public string Address
        {
            get { return _addr; }
        }
        public string Name { get; set; }
        public string CardIdx { get; set; }
        public string CardId { get; set; }
        public int CardStatus { get; set; }
        public string Department { get; set; }
        public string Position { get; set; }

        public string CreateTime { get; set; }
    }


    public class GenCardEntity : MongoEntity
    {
        public static string CollectionName = "gencard";
        /// <summary>
        /// Same rule as in AdminCardEntity: null until SetAddress is called, then read through the
        /// getter-only Address.
        /// </summary>
        private string _addr = null;
        public GenCardEntity()
        {
        }
        public string IdString
        {
            get { return this.Id.ToString(); }
        }
        public string OwnerId { get; set; }
        public LinkedList<string> LocationIds { get; set; }
        public void SetAddress(string addr)
        {
            _addr = addr;
        }
        public string UserId { get; set; }
        public string Name { get; set; }
        public string CardId { get; set; }
        public string CardIdx { get; set; }
        public int CardStatus { get; set; }
        public string Department { get; set; }
        public string Position { get; set; }
        public string Location { get; set; }
        public string Number { get; set; }
        public string FwdNumber { get; set; }
        public string AccessCode { get; set; }
        public int DoubleAuth { get; set; }
        public int Profile { get; set; }
        public int Type { get; set; }
        public string CreateTime { get; set; }
        public string Address
        {
            get { return _addr; }
        }
    }
}
