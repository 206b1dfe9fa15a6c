/*
 * Builds display addresses from location-id paths and decides whether a new path may be used as an
 * address. Two paths nest when one is a prefix of the other. A path is available only if no stored
 * address equals it or nests with it.
 */
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity.User;
using System;
using System.Collections.Generic;
using System.Linq;


using BelsaRix.Core;

namespace BelsaRix.Modules.Map
{
    public class AddressManage
    {
        public string OwnerId { get; set; }

        private AddressProxy _addrProxy = null;

        private LocationProxy _locationProxy = null;

        public AddressManage(string ownerId)
        {
            OwnerId = ownerId;
            _addrProxy = new AddressProxy(OwnerId);
            _locationProxy = new LocationProxy(OwnerId);
        }

        //从位置ID组合成地址
        public string GetAddress(LinkedList<string> locationIds)
        {
            // Joins the location names in path order with no separator; an id with no matching
            // location adds nothing. For example, ids [A,B] named "City" and "Hall" give
            // "CityHall".
            string address = "";

            var locs = _locationProxy.GetLocations();
            foreach (string locId in locationIds)
            {
                foreach (var loc in locs)
                {
                    if (locId == loc.IdString)
                    {
                        address += loc.Location;
                        break;
                    }
                }
            }

            return address;
        }

        //地址区间是否可以使用（是否与已有的存在包含关系）
        public bool AdressAvailable(LinkedList<string> locationIds)
        {
            if (locationIds == null || locationIds.Count == 0)
                return false;

            var addr = _addrProxy.GetAddressByLocationIds(locationIds);
            if (addr != null)//在已有的，还未有AOD类型为mac的
                return false;

            var addrs = _addrProxy.GetAddresses();//不和存在包含关系
            if (addrs != null && addrs.Count > 0)
            {
                foreach (var addr_1 in addrs)
                {
                    if (AddressNest(addr_1.LocationIds, locationIds))
                        return false;
                }
            }

            return true;
        }
        //判断两个地址是否存在包含关系
        public bool AddressNest(LinkedList<string> srcLocationIds, LinkedList<string> dstLocationIds)
        {
            // Empty or null paths never nest. Otherwise the shorter path must equal the start of
            // the longer one: [A] and [A,B] nest, [A,B] and [A,C] do not, and two equal paths
            // nest.
            if (srcLocationIds == null || srcLocationIds.Count == 0 || dstLocationIds == null || dstLocationIds.Count == 0)
                return false;

            string[] bigger = null;
            string[] smaller = null;

            // With equal lengths the else branch runs, and either array can serve as the shorter
            // one.
            if (srcLocationIds.Count > dstLocationIds.Count)
            {
                smaller = new string[dstLocationIds.Count];
                bigger = new string[srcLocationIds.Count];
                dstLocationIds.CopyTo(smaller, 0);
                srcLocationIds.CopyTo(bigger, 0);
            }
            else
            {
                bigger = new string[dstLocationIds.Count];
                smaller = new string[srcLocationIds.Count];
                dstLocationIds.CopyTo(bigger, 0);
                srcLocationIds.CopyTo(smaller, 0);
            }

            for (int i = 0; i < smaller.Length; i++)
            {
                if (smaller[i] != bigger[i])
                    return false;
            }

            return true;
        }
    }//end of class
}
