/*
 * Holds one call record of a device, which CallLogProxy reads and writes in the "calllog"
 * collection; call time, duration and creation time are kept as plain strings.
 */
using System;

namespace MiraLin.Entity.Log
{
    public class CallLogEntity : MongoEntity
    {
        public static string CollectionName = "calllog";


        public string Mac { get; set; }


        public CallType Type { get; set; }


        public string LocalNumber { get; set; }


        public string LocalDispName { get; set; }


        public string RemoteNumber { get; set; }


        public string RemoteDispName { get; set; }


        public string ContactName { get; set; }


        public string CallTime { get; set; }



        public string Duration { get; set; }


        public string CreateTime { get; set; }



        public string IdString { get { return Id.ToString(); } }

    }
}
