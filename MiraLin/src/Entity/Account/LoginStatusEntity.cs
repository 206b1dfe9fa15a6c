/*
 * Defines the stored shape of one login session in the "loginstatus" collection: owner, username,
 * login and last times, cookie id, IP and duration.
 */
using MiraLin.Data;

namespace MiraLin.Entity.Account
{
    public class LoginStatusEntity : MongoEntity
    {
        public static string CollectionName = "loginstatus";

        public string OwnerId { get; set; }

        public string Username { get; set; }

        public string LoginTime { get; set; }

        public string IdCookie { get; set; }

        public long LastTime { get; set; }

        public string Ip { get; set; }

        public string Duration { get; set; }

        public LoginStatusEntity() { }
    }
}
