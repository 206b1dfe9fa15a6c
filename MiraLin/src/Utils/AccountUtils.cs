/*
 * Fills in display data on account and permission lists from RFA records, each of which links a
 * permission id to a list of account ids. Both methods change the given entities in place through
 * their setter methods, and load the full RFA list from storage on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MiraLin.Entity.Account;
using System.Web;

namespace MiraLin.Utils
{
    public class AccountUtils
    {
        private RFAProxy _rfaProxy = null;

        private PermissionProxy _permProxy = null;

        public AccountUtils()
        {
            this._rfaProxy = new RFAProxy();
            this._permProxy = new PermissionProxy();
        }

        /// <summary>
        /// For each permission, every RFA record with the same permission id and a non-null account
        /// list sets the account count. When several records match, they are applied in rfaList
        /// order. Permissions with no match are left unchanged.
        /// </summary>
        public void BindPermissionAccountInfo(List<PermissionEntity> permList)
        {
            if (permList == null || permList.Count == 0) return;

            List<RFAEntity> rfaList = this._rfaProxy.GetRFAs();
            if (rfaList != null && rfaList.Count > 0)
            {
                foreach (PermissionEntity perm in permList)
                {
                    foreach (RFAEntity rfaItem in rfaList)
                    {
                        if (rfaItem.PermissionId == perm.IdString && rfaItem.AccountIds != null)
                        {
                            perm.SetAccountCount(rfaItem.AccountIds.Count);
                        }
                    }
                }
            }
        }

        public void BindAccountRoleInfo(List<AccountEntity> accList)
        {
            if (accList == null || accList.Count == 0) return;

            List<RFAEntity> rfaList = this._rfaProxy.GetRFAs();
            List<PermissionEntity> permList = this._permProxy.GetPermissions();
            foreach (AccountEntity acc in accList)
            {
                // The default role is the AccountPriority name of the priority, or null for a
                // value with no name. Agents start with null instead.
                string roleName = Enum.GetName(typeof(AccountPriority), acc.Priority);
                if (acc.IsAgent) roleName = null;
                if (rfaList != null && rfaList.Count > 0)
                {
                    // Every RFA record that lists the account replaces the role with its
                    // permission's RoleName. The break leaves only the permission loop, so the
                    // last matching record in rfaList wins: an account in records for permission A
                    // and then B ends with B's role.
                    foreach (RFAEntity rfaItem in rfaList)
                    {
                        if (rfaItem.AccountIds != null && rfaItem.AccountIds.Contains(acc.IdString))
                        {
                            if (permList != null && permList.Count > 0)
                            {
                                foreach (PermissionEntity perm in permList)
                                {
                                    if (perm.IdString == rfaItem.PermissionId)
                                    {
                                        roleName = perm.RoleName;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                acc.SetRoleName(roleName);
            }
        }

    }
}
