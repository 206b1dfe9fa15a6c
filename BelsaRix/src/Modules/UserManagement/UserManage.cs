/*
 * Runs user, address and device-ownership queries for one owner through three proxies built in the
 * constructor. Address membership is a prefix test: a user belongs to an address when the user's
 * location id path begins with the address's path. AddressCover performs that test, and
 * GetUsersInAddress and SearchUsersInAddress build on it. UnbindAddress clears the location path
 * of the users found for given location ids. GetOwnedEgses collects the MAC lists of the owner's
 * DOA records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity.User;

namespace BelsaRix.Modules.UserManagement
{
    public class UserManage
    {
        public String OwnerId { get; set; }

        private UserProxy _userProxy = null;
        private AddressProxy _addrProxy = null;
        private DOAProxy _doaProxy = null;

        public UserManage(String ownerId)
        {
            OwnerId = ownerId;
            _userProxy = new UserProxy(OwnerId);
            _addrProxy = new AddressProxy(OwnerId);
            _doaProxy = new DOAProxy();
        }

        /// <summary>
        /// Never returns null. Records with a blank UserId are skipped, and MACs from several
        /// records are joined without removing duplicates.
        /// </summary>
        public List<String> GetOwnedEgses()
        {
            List<String> ownedEgsList = new List<string>();
            List<DOAEntity> doaList = _doaProxy.GetDOAByUser(OwnerId);
            if (doaList != null)
            {
                foreach (var doaEntity in doaList)
                {
                    if ((doaEntity.UserId != null) && (doaEntity.UserId.Trim().Length > 0))
                    {
                        if (doaEntity.EgsMacList != null && doaEntity.EgsMacList.Count > 0)
                            ownedEgsList.AddRange(doaEntity.EgsMacList);
                    }
                }
            }
            return ownedEgsList;
        }

        public void UnbindAddress(LinkedList<String> locationIds)
        {
            if ((locationIds == null) || (locationIds.Count == 0))
                return;
            List<UserEntity> userList = _userProxy.GetUsersInAddress(locationIds);
            if (userList != null)
            {
                foreach (var user in userList)                
                {
                    // An empty list replaces the whole path, and each user is saved by its own
                    // UpdateUser call.
                    user.LocationIds = new LinkedList<string>();
                    _userProxy.UpdateUser(user);
                }
            }
        }

        /// <summary>
        /// Returns null when OwnerId is null, the address is not found or no user list comes back.
        /// Users with no location ids never match.
        /// </summary>
        public List<UserEntity> GetUsersInAddress(String addressId)
        {
            if (this.OwnerId == null)
                return null;
            
            AddressEntity addr = _addrProxy.GetAddressById(addressId);
            if (addr == null)
                return null;
            
            List<UserEntity> userList = _userProxy.GetUsers();
            if (userList == null)
                return null;
            
            List<UserEntity> searchResult = new List<UserEntity>();
            
            foreach (var u in userList)
            {
                if (AddressCover(addr.LocationIds, u.LocationIds))
                {
                    searchResult.Add(u);
                }
            }
            return searchResult;
        }

        /// <summary>
        /// Case-insensitive substring match on CreateTime, UserName or Phone, skipping null fields.
        /// Returns null rather than an empty list when the address has no users.
        /// </summary>
        public List<UserEntity> SearchUsersInAddress(String addrId, String condition)
        {
            if ((addrId == null) || (addrId.Trim().Length == 0))
                return null;

            List<UserEntity> userList = GetUsersInAddress(addrId);
            if (userList != null && userList.Count > 0)
            {
                return userList.Where(u => (u.CreateTime != null && u.CreateTime.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1) ||
                                           (u.UserName   != null && u.UserName.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)   ||
                                           (u.Phone      != null && u.Phone.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1))
                               .ToList();
            }
            return null;
        }

        /// <summary>
        /// True when parent is a prefix of sub, compared element by element. Example: parent [A, B]
        /// covers [A, B] and [A, B, C], but not [A], which is shorter, or [A, X, C]. A null or
        /// empty list on either side gives false.
        /// </summary>
        public Boolean AddressCover(LinkedList<String> parent, LinkedList<String> sub)
        {
            if ((parent == null) || (parent.Count == 0) || (sub == null) || (sub.Count == 0))
                return false;
            if (sub.Count < parent.Count)
                return false;

            String[] parentCopy = new String[parent.Count];
            String[] subCopy    = new String[sub.Count];
            parent.CopyTo(parentCopy, 0);
            sub.CopyTo(subCopy,       0);
            for (int i = 0; i < parentCopy.Length; i ++)
            {
                if (parentCopy[i] != subCopy[i])
                    return false;
            }
            return true;
        }
    }
}
