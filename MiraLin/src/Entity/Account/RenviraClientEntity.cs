/*
 * Defines the record in the "fdmsclient" collection that ties an owner and username to a SIP port,
 * a pipe name and WebSocket settings; RenviraClientProxy reads and writes it.
 */
using MiraLin.Data;
using MiraLin.Utils;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Account
{
    public class RenviraClientEntity : MongoEntity
    {
        public static string CollectionName = "fdmsclient";

        public string OwnerId { get; set; }

        public string Username { get; set; }

        public string PipeName { get; set; }

        public int SipPort { get; set; }

        public string WebSocketSrv { get; set; }

        public int WebSocketPort { get; set; }

        public bool FdmpEnable { get; set; }

        public string CreateTime { get; set; }

        /// <summary>
        /// Sets only owner, username and SIP port, and sets FdmpEnable to false; the pipe,
        /// WebSocket and CreateTime fields stay unset until assigned.
        /// </summary>
        public RenviraClientEntity(string ownerId, string username, int sipPort)
        {
            this.OwnerId = ownerId;
            this.FdmpEnable = false;
            this.Username = username;
            this.SipPort = sipPort;
        }
    }
}
