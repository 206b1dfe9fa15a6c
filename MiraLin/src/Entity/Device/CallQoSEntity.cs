/*
 * Holds one call-quality record for the "callqos" collection, with every measurement kept as a
 * string. A new instance stamps its creation time as local-time text and starts with a GOOD score.
 * IdString gives the inherited Id as text.
 */
using System;
using System.Web;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;
using MiraLin.Data;
using System.Linq.Expressions;

namespace MiraLin.Entity.Device
{
    public class CallQoSEntity : MongoEntity
    {
        public static string CollectionName = "callqos";

        public string OwnerId { get; set; }
        public string Mac { get; set; }
        public string Model { get; set; }
        public string CreateTime { get; set; }


        public string StartTime { get; set; }
        public string StopTime { get; set; }

        public string LocalId { get; set; }
        public string RemoteId { get; set; }

        public string SessionDesc { get; set; }
        public string JitterBuffer { get; set; }

        public string PacketLoss { get; set; }

        public string BurstGapLoss { get; set; }

        public string Delay { get; set; }


        public string Signal { get; set; }

        public string QualityEst { get; set; }

        public QoSScore Score { get; set; }


        public CallQoSEntity()
        {
            // The fixed-width, largest-unit-first format makes plain string comparison follow time
            // order within one time zone, which the CreateTime sorts elsewhere rely on.
            this.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Every new record starts as GOOD until a caller assigns another score.
            this.Score = QoSScore.GOOD;
        }

        public string IdString
        {
            get
            {
                return this.Id.ToString();
            }
        }
    }
}
