using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PhonebookServer.DataAPI;

namespace PhonebookServer.HttpServer.Server
{
    /// <summary>
    /// Checks a request's credentials; the user name when they are good, else null.
    /// </summary>
    public interface IAuthenticator
    {
        string Authenticate(string authorizationHeader);
    }

    /// <summary>
    /// HTTP Basic authentication for the directory: the users added here (the window's or
    /// ComponentConfig.xml's login) and the phonebook accounts in the database (the web app adds
    /// one per user; the phones it provisions log in with them). An account's password is
    /// stored as the MD5 of its UTF-8 text.
    /// </summary>
    public class BasicAuthenticator : IAuthenticator
    {
        public const string REALM = "Phonebook";

        private readonly object _lock = new object();

        private readonly Dictionary<string, string> _users = new Dictionary<string, string>();

        public void AddUser(string username, string password)
        {
            lock (_lock)
            {
                _users[username] = password;
            }
        }

        public void ClearUser()
        {
            lock (_lock)
            {
                _users.Clear();
            }
        }

        /// <summary>
        /// The user of an "Authorization: Basic base64(user:password)" header whose credentials
        /// are good; null for none, another scheme, or wrong credentials.
        /// </summary>
        public string Authenticate(string authorizationHeader)
        {
            if (string.IsNullOrEmpty(authorizationHeader))
                return null;
            string header = authorizationHeader.Trim();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
            int colon = decoded.IndexOf(':');
            if (colon <= 0)
                return null;
            string username = decoded.Substring(0, colon);
            string password = decoded.Substring(colon + 1);
            return CheckUser(username, password) ? username : null;
        }

        public bool CheckUser(string username, string password)
        {
            lock (_lock)
            {
                string known;
                if (_users.TryGetValue(username, out known) && known == password)
                    return true;
            }
            Account account = new AccountModel().GetAccountByName(username);
            if (account == null || account.Password == null)
                return false;
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(password)).SequenceEqual(account.Password);
            }
        }
    }
}
