using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Entity.Location;
using MongoDB.Bson;

namespace BelsaRix.Middleware
{
    /// <summary>
    /// 服务代理商地址控制器: the addresses granted to an agent, and whether a location lies inside
    /// them.
    /// </summary>
    public class AgentAddressController : AgentBasicController<AddressEntity>
    {
        /// <summary>
        /// Guards the walk up the location tree against a broken parent chain.
        /// </summary>
        private const int MAX_DEPTH = 64;

        private AddressProxy _addressProxy = null;
        private LocationProxy _locationProxy = null;

        public AgentAddressController(string ownerId)
        {
            _addressProxy = new AddressProxy(ownerId);
            _locationProxy = new LocationProxy(ownerId);
        }

        /// <summary>
        /// One page of the agent's addresses; null (total 0) when there are none.
        /// </summary>
        public List<AddressEntity> GetAddresses(string userId, int page, string order, string orderType,
            out long total)
        {
            total = 0;
            List<AddressEntity> addresses = FetchData(userId);
            if (addresses != null && addresses.Count > 0)
                return ProcessData(addresses, page, order, orderType, out total);
            return null;
        }

        /// <summary>
        /// One page of the agent's addresses matching search as the address table searches: the
        /// creation time contains it, or the location ids include every comma-separated id of it.
        /// </summary>
        public List<AddressEntity> SearchAddresses(string userId, int page, string search, string order,
            string orderType, out long total)
        {
            total = 0;
            List<AddressEntity> addresses = FetchData(userId, search);
            if (addresses != null && addresses.Count > 0)
                return ProcessData(addresses, page, order, orderType, out total);
            return null;
        }

        /// <summary>
        /// True when the location is the last location of an address granted to the agent, or lies
        /// below it, so the agent may add locations under it.
        /// </summary>
        public bool IsPermissionLocation(string locationId, string agentId)
        {
            List<AddressEntity> addresses = FetchData(agentId);
            if (addresses == null || locationId == null)
                return false;
            List<string> path = GetLocationPath(locationId);
            if (path == null)
                return false;
            foreach (AddressEntity address in addresses)
            {
                if (address.LocationIds == null || address.LocationIds.Count == 0 || address.LocationIds.Count > path.Count)
                    continue;
                if (address.LocationIds.SequenceEqual(path.Take(address.LocationIds.Count)))
                    return true;
            }
            return false;
        }

        protected override List<AddressEntity> FetchData(string userId, string condition = null)
        {
            if (userId == null || userId.Trim().Length == 0)
                return null;
            List<string> addressIds = GetLimitAgentAddresses(userId);
            if (addressIds == null || addressIds.Count == 0)
                return null;
            List<AddressEntity> addresses = new List<AddressEntity>();
            foreach (string addressId in addressIds.Distinct())
            {
                ObjectId id;
                if (addressId == null || !ObjectId.TryParse(addressId, out id))
                    continue;
                // The proxy is scoped to the owner, so addresses of other accounts are not found.
                AddressEntity address = _addressProxy.GetAddressById(addressId);
                if (address != null && (condition == null || Matches(address, condition)))
                    addresses.Add(address);
            }
            return addresses.Count > 0 ? addresses : null;
        }

        private static bool Matches(AddressEntity address, string condition)
        {
            if (address.CreateTime != null && address.CreateTime.IndexOf(condition, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            string[] ids = condition.Split(',');
            return address.LocationIds != null && ids.All(i => address.LocationIds.Contains(i));
        }

        /// <summary>
        /// Location ids from the top of the tree down to the location itself; null when the
        /// location is not a stored one (e.g. the root).
        /// </summary>
        private List<string> GetLocationPath(string locationId)
        {
            List<string> path = new List<string>();
            string current = locationId;
            ObjectId id;
            while (current != null && ObjectId.TryParse(current, out id) && path.Count < MAX_DEPTH)
            {
                LocationEntity location = _locationProxy.GetLocationById(current);
                if (location == null)
                    break;
                path.Insert(0, location.IdString);
                current = location.ParentId;
            }
            return path.Count > 0 ? path : null;
        }
    }
}
