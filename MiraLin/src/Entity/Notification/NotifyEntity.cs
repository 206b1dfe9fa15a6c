/*
 * Holds one notification with a validity window and an audience, and derives its current state by
 * comparing the stored window with a supplied time string. Equality and hashing use only the
 * content fields, so two documents with different ids but the same text, audience and times
 * compare equal.
 */
using System;

using MongoDB.Bson;

namespace MiraLin.Entity.Notification
{
    public partial class NotifyEntity : MongoEntity
    {
        public string OwnerId { get; set; }     // owner's username
        public string Topic { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// StartValidTime and EndValidTime are compared as plain strings, both here and in
        /// NotifyProxy queries. They only order chronologically when they share the fixed-width,
        /// zero-padded format of currTime and CreateTime.
        /// </summary>
        public string StartValidTime { get; set; }
        public string EndValidTime { get; set; }
        public string Audience { get; set; }    // user name divided by ';'
        public NotifyLevel Level { get; set; }

        /// <summary>
        /// 格式：1982-10-06 07:05:23
        /// </summary>
        public string CreateTime { get; set; }

        
        public string IdString
        {
            get { return Id.ToString(); }
        }

        /// <summary>
        /// Both bounds are inclusive: a currTime equal to StartValidTime or EndValidTime gives
        /// VALID. A currTime earlier than the start gives UNSTARTED, and one later than the end
        /// gives OVERDUED.
        /// </summary>
        public void SetState(string currTime)
        {
            if (StartValidTime.CompareTo(currTime) > 0)
            {
                _state = NotifyState.UNSTARTED;
            }
            else if (EndValidTime.CompareTo(currTime) < 0)
            {
                _state = NotifyState.OVERDUED;
            }
            else
            {
                _state = NotifyState.VALID;
            }
        }

        public NotifyState State { get { return _state; } }

        /// <summary>
        /// Stays UNSTARTED until SetState runs, so State only means something after that call.
        /// </summary>
        private NotifyState _state = NotifyState.UNSTARTED;

        /// <summary>
        /// Id, OwnerId, Level and the computed state are ignored in the comparison.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (null == obj)
                return false;
            NotifyEntity test = obj as NotifyEntity;
            if (null == test)
                return false;

            if (Audience != test.Audience)
                return false;
            if (CreateTime != test.CreateTime)
                return false;
            if (StartValidTime != test.StartValidTime)
                return false;
            if (EndValidTime != test.EndValidTime)
                return false;
            if (Topic != test.Topic)
                return false;
            if (Message != test.Message)
                return false;
            
            return true;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same six fields as Equals using the 17/31 multiply-add, so equal
                // objects get equal hashes. A null field contributes 0, and unchecked lets the
                // product wrap around even in a checked build.
                int hash = 17;
                hash = hash * 31 + (Audience == null ? 0 : Audience.GetHashCode());
                hash = hash * 31 + (CreateTime == null ? 0 : CreateTime.GetHashCode());
                hash = hash * 31 + (StartValidTime == null ? 0 : StartValidTime.GetHashCode());
                hash = hash * 31 + (EndValidTime == null ? 0 : EndValidTime.GetHashCode());
                hash = hash * 31 + (Topic == null ? 0 : Topic.GetHashCode());
                hash = hash * 31 + (Message == null ? 0 : Message.GetHashCode());
                return hash;
            }
        }

        public static string CollectionName = "notification";
    }
}
