using System.Collections.Generic;
using MiraLin.Entity.Account;
using MongoDB.Bson;

namespace BelsaRix.Modules.Auth
{
    /// <summary>
    /// Forces accounts offline when they are deleted or lose their role.
    /// </summary>
    public class AccountKiller
    {
        private AccountProxy _accountProxy = null;
        private LoginStatusProxy _loginStatusProxy = null;

        public AccountKiller()
        {
            _accountProxy = new AccountProxy();
            _loginStatusProxy = new LoginStatusProxy();
        }

        /// <summary>
        /// Ends the logins of these accounts: their login status records are removed, so they no
        /// longer count as online and must sign in again. The accounts themselves are kept; the
        /// caller deletes them when that is wanted.
        /// </summary>
        public void DeleteAccounts(List<string> accountIds)
        {
            if (accountIds == null || accountIds.Count == 0)
                return;
            foreach (string accountId in accountIds)
            {
                ObjectId id;
                if (accountId == null || !ObjectId.TryParse(accountId, out id))
                    continue;
                AccountEntity account = _accountProxy.GetAccountById(accountId);
                // Login records are matched by user name, which is unique; their OwnerId may be the
                // parent account shared with other users.
                if (account != null && account.Username != null)
                    _loginStatusProxy.DeleteLoginStatusByUsername(account.Username);
            }
        }
    }
}
