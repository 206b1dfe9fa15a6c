/*
 * Gathers today's alerts of one warning type by looping over each account the account proxy
 * returns, querying that account's own alert store and merging the hits into one list.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelsaRix.Modules.Statistics
{
    public class AlertStatistics
    {
        /// <summary>
        /// Created once in the constructor and reused by every call.
        /// </summary>
        private MiraLin.Entity.Account.AccountProxy _accountProxy = null;

        public AlertStatistics()
        {
            _accountProxy = new MiraLin.Entity.Account.AccountProxy();
        }


        /// <summary>
        /// Gathers today's alerts of one type across every account. Returns null rather than an
        /// empty list when there are none.
        /// </summary>
        public List<MiraLin.Entity.Log.AlertEntity> GetAllAlertByType(MiraLin.Entity.Log.WarnType type)
        {
            var accounts = _accountProxy.All();
            if (accounts == null || accounts.Count == 0)
                return null;
            var result = new List<MiraLin.Entity.Log.AlertEntity>();
            foreach(var account in accounts)
            {
                // A new alert proxy is built for each account, keyed by its id string, so alerts
                // are read per account.
                MiraLin.Entity.Log.AlertProxy alertProxy = new MiraLin.Entity.Log.AlertProxy(account.IdString);
                var alertArr = alertProxy.GetAlertsByType(type, Utils.TimeUtil.Today, false);
                // Accounts with no matching alerts add nothing.
                if (alertArr != null && alertArr.Count > 0)
                    result.AddRange(alertArr);
            }
            if(result.Count > 0)
                return result;
            return null;
        }
    }
}
