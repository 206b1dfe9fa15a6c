using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using MiraLin.Entity.Account;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MongoDB.Bson;

namespace BelsaRix.Modules.Auth
{
    /// <summary>
    /// Account rules: e-mail checks, agent limits, device allowance and the online state of a
    /// login.
    /// </summary>
    public class AccountHandler
    {
        /// <summary>
        /// The same pattern the system settings use for administrator e-mails.
        /// </summary>
        private static readonly Regex EMAIL_REGEX = new Regex(@"^[a-zA-Z0-9_-][a-zA-Z0-9_.-]+@[a-zA-Z0-9_-]+(\.[a-zA-Z0-9_-]+)+$");
        /// <summary>
        /// ASP.NET's session timeout when sessionState sets none: 20 minutes.
        /// </summary>
        private const int DEFAULT_SESSION_TIMEOUT = 20 * 60;

        private AccountProxy _accountProxy = null;

        public AccountHandler()
        {
            _accountProxy = new AccountProxy();
        }

        /// <summary>
        /// True for a non-empty address of the form name@domain.tld.
        /// </summary>
        public bool IsEmailValid(string email)
        {
            return email != null && EMAIL_REGEX.IsMatch(email.Trim());
        }

        /// <summary>
        /// True when some account already uses this e-mail.
        /// </summary>
        public bool IsEmailRegistered(string email)
        {
            if (email == null || email.Trim().Length == 0)
                return false;
            List<AccountEntity> accounts = _accountProxy.GetAccountsByEmail(email.Trim());
            return accounts != null && accounts.Count > 0;
        }

        /// <summary>
        /// True when the account is an agent: it sees only the data of the addresses granted to it
        /// (GetLimitAgentAddresses).
        /// </summary>
        public bool UserIsLimitAgent(string userId)
        {
            AccountEntity account = GetAccount(userId);
            return account != null && account.IsAgent;
        }

        /// <summary>
        /// Ids of the addresses granted to the agent; null when none are granted.
        /// </summary>
        public List<string> GetLimitAgentAddresses(string agentId)
        {
            if (agentId == null || agentId.Trim().Length == 0)
                return null;
            POAEntity poa = new POAProxy().GetPOAByAgentId(agentId);
            if (poa == null || poa.AddressIds == null || poa.AddressIds.Count == 0)
                return null;
            return new List<string>(poa.AddressIds);
        }

        /// <summary>
        /// How many more devices the account may own: MaxDeviceNumber minus the devices it owns
        /// when the limit is enabled (never below 0), int.MaxValue when it is not, 0 for an
        /// unknown account.
        /// </summary>
        public int GetValidDeviceNumber(string userId)
        {
            AccountEntity account = GetAccount(userId);
            if (account == null)
                return 0;
            if (!account.EnabledMaxDeviceNumber)
                return int.MaxValue;
            long owned = new DeviceProxy().CountDevices(account.IdString);
            long valid = account.MaxDeviceNumber - owned;
            return valid > 0 ? (int)Math.Min(valid, int.MaxValue) : 0;
        }

        /// <summary>
        /// A login is online while its last activity (LastTime, Unix seconds; the login time when
        /// never updated) is within the session timeout of the web application.
        /// </summary>
        public bool IsAccountOnline(LoginStatusEntity loginStatus)
        {
            if (loginStatus == null)
                return false;
            long lastTime = loginStatus.LastTime;
            DateTime loginTime;
            if (lastTime <= 0 && loginStatus.LoginTime != null && DateTime.TryParse(loginStatus.LoginTime, out loginTime))
                lastTime = new DateTimeOffset(loginTime).ToUnixTimeSeconds();
            if (lastTime <= 0)
                return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return now - lastTime <= SessionTimeoutSeconds();
        }

        private AccountEntity GetAccount(string userId)
        {
            ObjectId id;
            if (userId == null || !ObjectId.TryParse(userId, out id))
                return null;
            return _accountProxy.GetAccountById(userId);
        }

        /// <summary>
        /// The sessionState timeout of the web configuration; 20 minutes outside the web host.
        /// </summary>
        private static int SessionTimeoutSeconds()
        {
            try
            {
                SessionStateSection section = WebConfigurationManager.GetSection("system.web/sessionState") as SessionStateSection;
                if (section != null && section.Timeout.TotalSeconds > 0)
                    return (int)section.Timeout.TotalSeconds;
            }
            catch (Exception)
            {
            }
            return DEFAULT_SESSION_TIMEOUT;
        }
    }
}
