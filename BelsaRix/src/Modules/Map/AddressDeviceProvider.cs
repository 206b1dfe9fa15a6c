/*
 * Finds the devices that belong to an owner's addresses, where an address is an ordered list of
 * location ids running from the widest location to the narrowest. Membership comes from two
 * sources. DOA records tie lists of EGS and phone MACs to a location-id path, and they count as
 * inside an address when the address path is a prefix of theirs. AOD records are queried through
 * the AOD proxy. Results are built from device records fetched by MAC and are filtered by owner,
 * paged or searched by substring; several methods return null rather than an empty list when
 * nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity.User;


using BelsaRix.Core;

namespace BelsaRix.Modules.Map
{
    //地址内的登录设备查询
    public class AddressDeviceProvider
    {
        private AddressProxy _addrProxy = null;

        private AODProxy _aodProxy = null;

        private DOAProxy _doaProxy = null;

        private DeviceProxy _devProxy = null;

        /// <summary>
        /// The owner whose DOA records and addresses are read; GetEgsesByAddress takes its own
        /// ownerId argument instead.
        /// </summary>
        private string _ownerId = null;

        public AddressDeviceProvider(string ownerId)
        {
            _ownerId = ownerId;

            _addrProxy = new AddressProxy(ownerId);
            _aodProxy = new AODProxy(ownerId);
            _doaProxy = new DOAProxy();
            _devProxy = new DeviceProxy();
        }

        /// <summary>
        /// Collects EGS devices for a location path. It picks the first stored address whose last
        /// location id occurs in locationIds. It then walks locationIds from that id onward,
        /// extending the address path one id at a time and querying DOAs for each longer path:
        /// address [A,B] with locationIds [A,B,C,D] queries [A,B], then [A,B,C], then [A,B,C,D].
        /// </summary>
        public List<DeviceEntity> GetEgsesByAddress(string ownerId, LinkedList<string> locationIds)
        {
            if (ownerId == null || ownerId.Trim() == string.Empty || locationIds == null || locationIds.Count == 0)
                return null;

            List<AddressEntity> addrs = _addrProxy.GetAddresses();

            LinkedList<string> matchLocationIds = null;
            if (addrs != null)
            {
                foreach (AddressEntity addr in addrs)
                {
                    // Last() throws on an empty LocationIds list, so each stored address needs at
                    // least one location id.
                    string locationId = addr.LocationIds.Last();
                    if (locationIds.Contains(locationId))
                    {
                        matchLocationIds = addr.LocationIds;
                        break;
                    }
                }
            }

            // The caller's path must be at least as long as the matched address path; otherwise
            // nothing is searched and null is returned.
            if (matchLocationIds != null && matchLocationIds.Count > 0 && locationIds.Count >= matchLocationIds.Count)
            {
                List<DeviceEntity> resultEgses = new List<DeviceEntity>();

                bool startAdd = false;
                // Ids in locationIds that come before the first occurrence of tailId are skipped.
                string tailId = matchLocationIds.Last();
                foreach (string locId in locationIds)
                {
                    if (locId == tailId)
                    {
                        startAdd = true;
                    }

                    if (startAdd)
                    {
                        // Ids are appended to the matched address's own LocationIds list, not a
                        // copy, so the path grows in place and keeps the added ids.
                        if (!matchLocationIds.Contains(locId))
                            matchLocationIds.AddLast(locId);

                        List<DOAEntity> doas = _doaProxy.GetDOAsByLocationIds(ownerId, matchLocationIds);
                        if (doas != null)
                        {
                            foreach (DOAEntity doa in doas)
                            {
                                if (doa != null && doa.EgsMacList != null)
                                {
                                    foreach (string mac in doa.EgsMacList)
                                    {
                                        // Only EGS MACs are resolved, through the global device
                                        // manager. If Manage.Instance is null nothing is added,
                                        // and a device already in the result is not added twice.
                                        var egs = Manage.Instance?.GetDeviceByMac(mac);
                                        if (egs != null && !resultEgses.Contains(egs))
                                            resultEgses.Add(egs);
                                    }
                                }
                            }
                        }
                    }
                }
                return resultEgses;
            }

            return null;
        }

        /// <summary>
        /// 地址下的设备
        /// </summary>
        /// <param name="addrId"></param>
        /// <param name="start"></param>
        /// <param name="size"></param>
        /// <param name="type"></param>
        /// <param name="total"></param>
        /// <returns></returns>
        public List<DeviceEntity> GetEgsInAddress(string addrId, int start, int size, DeviceType type, string condition, out int total)
        {
            // Returns one page of devices for an address. total is set to the number of distinct
            // MACs of the requested type, and start and size pick a slice of that MAC list before
            // device records are fetched with condition applied. For example, 25 MACs with start
            // 20 and size 10 give GetRange(20, 5) and a total of 25.
            List<DeviceEntity> resultDevs = null;

            AddressEntity addr = _addrProxy.GetAddressById(addrId);
            total = 0;

            if (addr != null)
            {
                List<string> macs = GetAllMacsInAddress(addr.LocationIds, type);
                if (macs != null && macs.Count > 0)
                {
                    total = macs.Count;

                    //判断院是否合理
                    if (macs.Count > start)
                    {
                        resultDevs = new List<DeviceEntity>();

                        int queryCount = size;
                        // The last page is shortened so GetRange stays within the list.
                        if (macs.Count < start + size)
                            queryCount = macs.Count - start;

                        List<string> pageMacs = macs.GetRange(start, queryCount);

                        // The list created above is replaced by the device proxy's result.
                        resultDevs = _devProxy.GetDevicesInMacs(pageMacs, condition, _ownerId);
                    }
                }
            }

            return resultDevs;
        }

        /// <summary>
        /// 设备查询
        /// </summary>
        /// <param name="addressId"></param>
        /// <returns></returns>
        public List<DeviceEntity> GetDeviceInAddress(string addressId)
        {
            // Merges two sources for one address: devices the AOD proxy reports for it, and
            // devices from DOA records whose path lies under the address path. Both are kept only
            // when their owner matches the address owner, and DOA devices whose MAC is already
            // present are skipped. An unknown address yields an empty list, not null.
            List<DeviceEntity> devs = new List<DeviceEntity>();

            AddressEntity addr = _addrProxy.GetAddressById(addressId);
            if (addr != null)
            {
                List<DeviceEntity> aodDevs = _aodProxy.GetDeviceByAddress(addressId);//区间，MAC类型内的设备
                if (aodDevs != null)
                {
                    foreach (DeviceEntity dev in aodDevs)
                    {
                        if (dev.OwnerId == addr.OwnerId)
                        {
                            devs.Add(dev);
                        }
                    }
                }

                aodDevs = GetDevicesByAddress(addr.LocationIds);//去重
                if (aodDevs != null && aodDevs.Count > 0)
                {
                    foreach (DeviceEntity dev in aodDevs)
                    {
                        if (addr.OwnerId == dev.OwnerId && !DeviceExist(dev, devs))
                            devs.Add(dev);
                    }
                }
            }

            return devs;
        }

        /// <summary>
        /// 查询设备
        /// </summary>
        /// <param name="addressId">地址ID</param>
        /// <param name="condition">查询条件</param>
        /// <returns></returns>
        public List<DeviceEntity> SearchDeviceInAddress(string addressId, string condition)
        {
            // Returns null for a blank address id or condition, or when the address has no
            // devices. Otherwise it returns the devices where any of the listed text fields
            // contains condition, ignoring case; for example, "a1b" matches a Mac of "00A1B2".
            if (addressId == null || addressId.Trim().Length == 0)
                return null;

            if (condition == null || condition.Trim().Length == 0)
                return null;

            List<DeviceEntity> devs = GetDeviceInAddress(addressId);
            if (devs != null && devs.Count > 0)
            {
                var result = devs.Where((DeviceEntity d) =>
                {
                    if (d.CreateTime != null && d.CreateTime.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Mac != null && d.Mac.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Model != null && d.Model.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Ip != null && d.Ip.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Version != null && d.Version.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Sip != null && d.Sip.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Vendor != null && d.Vendor.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.DisplayName != null && d.DisplayName.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Alias != null && d.Alias.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.RouteIp != null && d.RouteIp.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.RegStateSrv1 != null && d.RegStateSrv1.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.RegStateSrv2 != null && d.RegStateSrv2.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Position1 != null && d.Position1.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Position2 != null && d.Position2.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    if (d.Position3 != null && d.Position3.IndexOf(condition, StringComparison.OrdinalIgnoreCase) != -1)
                        return true;

                    return false;
                });

                return result == null ? null : result.ToList();
            }

            return null; ;
        }

        /// <summary>
        /// 地址范围内的所有设备
        /// </summary>
        /// <param name="locationIds"></param>
        /// <returns></returns>
        public List<DeviceEntity> GetDevicesByAddress(LinkedList<string> locationIds)
        {
            // Gathers devices for each DOA of the owner whose path starts with locationIds. For
            // each such DOA, its EGS and phone MACs are pooled and MACs already collected from
            // earlier DOAs are dropped. The remaining device records are fetched with an empty
            // condition and owner, then tagged EGS when the MAC is on the EGS list and PHONE
            // otherwise. Returns null only when the owner has no DOA list at all.
            List<DOAEntity> doas = _doaProxy.GetDOAByUser(_ownerId);
            if (doas != null)
            {
                List<DeviceEntity> devs = new List<DeviceEntity>();

                foreach (DOAEntity doa in doas)
                {
                    if (DeviceInAddress(doa, locationIds))
                    {
                        List<string> macs = new List<string>();
                        if (doa.EgsMacList != null && doa.EgsMacList.Count > 0)
                        {
                            macs.AddRange(doa.EgsMacList);
                        }
                        if (doa.PhoneMacList != null && doa.PhoneMacList.Count > 0)
                        {
                            macs.AddRange(doa.PhoneMacList);
                        }

                        if (macs.Count > 0)
                        {
                            macs = BeyondMacs(macs, devs);
                            if (macs.Count > 0)
                            {
                                List<DeviceEntity> tmpDevs = _devProxy.GetDevicesInMacs(macs, "", "");
                                if (tmpDevs != null && tmpDevs.Count > 0)
                                {
                                    foreach (DeviceEntity dev in tmpDevs)
                                    {
                                        string type = "PHONE";
                                        if (doa.EgsMacList != null && doa.EgsMacList.Count > 0 && doa.EgsMacList.Contains(dev.Mac))
                                            type = "EGS";

                                        dev.SetDeviceType(type);
                                    }

                                    devs.AddRange(tmpDevs);
                                }
                            }
                        }
                    }
                }

                return devs;
            }
            else
                return null;
        }

        /// <summary>
        /// 设备是否存在
        /// </summary>
        /// <param name="dev"></param>
        /// <param name="devList"></param>
        private bool DeviceExist(DeviceEntity dev, List<DeviceEntity> devList)
        {
            // Matches by MAC only, so two records with the same MAC count as the same device; a
            // null device or an empty list gives false.
            if (dev == null || devList == null || devList.Count == 0)
                return false;

            foreach (DeviceEntity dev_1 in devList)
            {
                if (dev.Mac == dev_1.Mac)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// 获取地址内的所有设备
        ///     Type:EGS phone ALL
        /// </summary>
        /// <param name="locationIds"></param>
        /// <param name="Type"></param>
        /// <returns></returns>
        private List<string> GetAllMacsInAddress(LinkedList<string> locationIds, DeviceType type)
        {
            // Pools MACs from the owner's DOAs under the address path: EGS MACs for
            // DeviceType.EGS, phone MACs for DeviceType.PHONE, and both for any other type.
            // Duplicates across DOAs are removed, and an empty list is returned when nothing
            // matches.
            List<DOAEntity> doas = _doaProxy.GetDOAByUser(_ownerId);
            List<string> macs = new List<string>();
            if (doas != null)
            {
                foreach (DOAEntity doa in doas)
                {
                    if (DeviceInAddress(doa, locationIds))
                    {
                        switch (type)
                        {
                            case DeviceType.EGS:
                                if (doa.EgsMacList != null && doa.EgsMacList.Count > 0)
                                {
                                    macs.AddRange(doa.EgsMacList);
                                }
                                break;
                            case DeviceType.PHONE:
                                if (doa.PhoneMacList != null && doa.PhoneMacList.Count > 0)
                                {
                                    macs.AddRange(doa.PhoneMacList);
                                }
                                break;
                            default:
                                if (doa.EgsMacList != null && doa.EgsMacList.Count > 0)
                                    macs.AddRange(doa.EgsMacList);
                                if (doa.PhoneMacList != null && doa.PhoneMacList.Count > 0)
                                    macs.AddRange(doa.PhoneMacList);
                                break;
                        }
                    }
                }
            }

            if (macs.Count > 0)
                macs = macs.Distinct().ToList();

            return macs;
        }

        /// <summary>
        /// 过滤的MAC
        /// </summary>
        /// <param name="macs"></param>
        /// <param name="deviceList"></param>
        /// <returns></returns>
        private List<string> BeyondMacs(List<string> macs, List<DeviceEntity> deviceList)
        {
            // Keeps the MACs that no device in deviceList carries, comparing each MAC against the
            // whole list.
            List<string> resultMacs = new List<string>();
            foreach (string mac in macs)
            {
                bool appear = false;
                foreach (DeviceEntity dev in deviceList)
                {
                    if (dev.Mac == mac)
                    {
                        appear = true;
                        break;
                    }
                }
                if (!appear)
                    resultMacs.Add(mac);
            }
            return resultMacs;
        }

        /// <summary>
        /// True when locationIds is a prefix of the DOA's path: a DOA at [A,B,C] lies in address
        /// [A,B] but not in [A,C], and a path longer than the DOA's never matches. An empty
        /// locationIds matches every DOA.
        /// </summary>
        private bool DeviceInAddress(DOAEntity doa, LinkedList<string> locationIds)
        {
            string[] sarr_1 = new string[locationIds.Count];
            string[] sarr_2 = new string[doa.LocationIds.Count];
            locationIds.CopyTo(sarr_1, 0);
            doa.LocationIds.CopyTo(sarr_2, 0);

            if (sarr_1.Length > sarr_2.Length)
                return false;

            for (int i = 0; i < sarr_1.Length; i++)
            {
                if (sarr_1[i] != sarr_2[i])
                    return false;
            }

            return true;
        }
    }
}
