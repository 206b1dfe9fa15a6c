/*
 * A MongoDB document for one recorded action event, holding a Mac value, an event type, string
 * parameters and a creation time. The creation time is set when the object is built, as local time
 * in "yyyy-MM-dd HH:mm:ss" text, and IdString returns Id as a string.
 */
using System;
using System.Collections.Generic;

namespace MiraLin.Entity.ActionEvent
{
    public class ActionEventEntity:MongoEntity
    {
        public static string CollectionName = "actionevent";
        public string Mac { get; set; }
        public string EventType { get; set; }
        public Dictionary<string,string> Params { get; set; }
        public string CreateTime { get; set; }

        public ActionEventEntity() {
            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); 
        }

        public string IdString
        {
            get
            {
                return Id.ToString();
            }
        }
    }
}
