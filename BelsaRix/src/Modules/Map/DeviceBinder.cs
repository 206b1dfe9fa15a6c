/*
 * Maintains which devices are bound to locations for one owner. It removes a device's MAC from DOA
 * records, marks device records bound or unbound in batches, lists unbound devices, and lists
 * devices for a path or finds the address of a MAC. Lookups go first through DOA records, which
 * hold explicit MAC lists per location path, and fall back to AOD rules attached to stored
 * addresses, which hold either exact MACs or a MAC range compared as base-36 numbers. Device
 * records come from the device proxy or, by MAC, from the global device manager.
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
    public class DeviceBinder
    {
        public string OwnerId { get; set; }

        private DOAProxy _doaProxy = null;

        private AODProxy _aodProxy = null;

        private AddressProxy _addrProxy = null;

        private DeviceProxy _deviceProxy = null;

        private AddressDeviceProvider _addrDeviceProvider = null;

        private MiraLin.Entity.Acs.CpeProxy _cpeProxy = null;

        public DeviceBinder(string ownerId)
        {
            OwnerId = ownerId;

            _doaProxy = new DOAProxy();
            _aodProxy = new AODProxy(OwnerId);
            _addrProxy = new AddressProxy(OwnerId);
            _deviceProxy = new DeviceProxy();
            _addrDeviceProvider = new AddressDeviceProvider(OwnerId);
            _cpeProxy = new MiraLin.Entity.Acs.CpeProxy();
        }

        /// <summary>
        /// Digit alphabet for Str2Long: each character's index is its value, so the base is 36.
        /// </summary>
        private const string KEYS = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public void RemoveDeviceFromDOA(DeviceEntity dev)
        {
            if (dev == null)
                return;

            // Searches the DOAs of the device's own owner, not OwnerId. Only the first DOA holding
            // the MAC is changed and saved, and the EGS list is checked before the phone list.
            var doas = _doaProxy.GetDOAByUser(dev.OwnerId);
            if (doas != null)
            {
                foreach (var doa in doas)
                {
                    if (doa != null)
                    {
                        bool changed = false;
                        if (doa.EgsMacList != null && doa.EgsMacList.Count > 0 && doa.EgsMacList.Contains(dev.Mac))
                        {
                            doa.EgsMacList.Remove(dev.Mac);
                            changed = true;
                        }
                        else if (doa.PhoneMacList != null && doa.PhoneMacList.Count > 0 && doa.PhoneMacList.Contains(dev.Mac))
                        {
                            doa.PhoneMacList.Remove(dev.Mac);
                            changed = true;
                        }

                        if (changed)
                        {
                            _doaProxy.UpdateDOAs(new List<DOAEntity> { doa });
                            break;
                        }
                    }
                }
            }

            // The device is marked unbound and saved even when no DOA held its MAC.
            dev.Binded = false;
            _deviceProxy.UpdateDevices(new List<DeviceEntity> { dev });
        }

        /// <summary>
        /// 获取未绑定的设备
        /// </summary>
        /// <returns></returns>
        public List<DeviceEntity> GetLonelyDevices()
        {
            if (OwnerId == null)
                return null;

            int start = 0;

            List<DeviceEntity> resultAln = null;
            List<DeviceEntity> devices = new List<DeviceEntity>();

            do
            {
                // start counts pages, and fetching continues while a page holds exactly 100
                // records; a null or shorter page ends the loop.
                resultAln = _deviceProxy.GetDevicesByBind(false, OwnerId, start, null, null);
                if (resultAln != null && resultAln.Count > 0)
                    devices.AddRange(resultAln);

                start++;
            }
            while (resultAln != null && resultAln.Count == 100);

            // An empty result is reported as null.
            if (devices == null || devices.Count == 0)
                return null;

            return devices;
        }


        //依据地址获取设备
        public List<DeviceEntity> GetDevicesInAddress(LinkedList<string> locationIds)
        {
            if (locationIds == null || locationIds.Count == 0)
                return null;

            // A stored address with exactly this path uses the provider's merged AOD and DOA
            // lookup; otherwise only DOAs under the path are searched. Both branches keep only
            // devices owned by OwnerId.
            AddressEntity addr = _addrProxy.GetAddressByLocationIds(locationIds);
            if (addr != null)
            {
                List<DeviceEntity> allDevs = _addrDeviceProvider.GetDeviceInAddress(addr.Id.ToString());
                List<DeviceEntity> userDevs = new List<DeviceEntity>();
                foreach (DeviceEntity dev in allDevs)
                {
                    if (dev.OwnerId == OwnerId)
                        userDevs.Add(dev);
                }
                return userDevs;
            }
            else
            {
                if (OwnerId != null)
                {
                    List<DeviceEntity> allDevs = _addrDeviceProvider.GetDevicesByAddress(locationIds);
                    if (allDevs != null)
                    {
                        List<DeviceEntity> userDevs = new List<DeviceEntity>();
                        foreach (DeviceEntity dev in allDevs)
                        {
                            if (dev.OwnerId == OwnerId)
                                userDevs.Add(dev);
                        }
                        return userDevs;
                    }
                }

                return null;
            }
        }

        //将mac关联设备记录绑定
        public void DevicesBinded(List<string> macs)
        {
            if (macs == null || macs.Count == 0)
                return;

            List<DeviceEntity> devices = new List<DeviceEntity>();

            foreach (string mac in macs)
            {
                // MACs the device manager does not know, or every MAC if Manage.Instance is null,
                // are skipped; the known ones are saved in one update.
                var dev = Manage.Instance?.GetDeviceByMac(mac);
                if (dev != null)
                {
                    dev.Binded = true;
                    devices.Add(dev);
                }
            }

            if (devices.Count > 0)
                _deviceProxy.UpdateDevices(devices);
        }

        //未绑定的设备记录
        public void DevicesUnbind(List<string> macs)
        {
            if (macs == null || macs.Count == 0)
                return;

            List<DeviceEntity> devices = new List<DeviceEntity>();

            foreach (string mac in macs)
            {
                var dev = Manage.Instance?.GetDeviceByMac(mac);
                if (dev != null)
                {
                    dev.Binded = false;
                    devices.Add(dev);
                }
            }

            if (devices.Count > 0)
                _deviceProxy.UpdateDevices(devices);
        }

        //获取设备地址
        public LinkedList<string> GetDeviceAddress(string mac)
        {
            // DOA lists are checked first, and the first DOA holding the MAC wins. Only if none
            // does are the AOD rules of each stored address tried; null means no match.
            List<DOAEntity> doas = _doaProxy.GetDOAByUser(OwnerId);
            if (doas != null && doas.Count > 0)
            {
                foreach (DOAEntity doa in doas)
                {
                    if (doa.EgsMacList != null && doa.EgsMacList.Contains(mac))
                        return doa.LocationIds;

                    if (doa.PhoneMacList != null && doa.PhoneMacList.Contains(mac))
                        return doa.LocationIds;
                }
            }

            List<AddressEntity> addrs = _addrProxy.GetAddresses();
            if (addrs != null && addrs.Count > 0)
            {
                foreach (AddressEntity addr in addrs)
                {
                    List<AODEntity> aods = _aodProxy.GetAODs(addr.Id.ToString());
                    if (aods != null && aods.Count > 0)
                    {
                        foreach (AODEntity aod in aods)
                        {
                            if (MacInAddress(mac, aod))
                            {
                                return addr.LocationIds;
                            }
                        }
                    }
                }
            }

            return null;
        }

        //MAC是否在区间内
        private bool MacInAddress(string mac, AODEntity aod)
        {
            // MAC rules test exact membership, while Range rules treat the first and last entries
            // as inclusive bounds. For example, bounds "10" and "1Z" (36 and 71) include "1A"
            // (46).
            if (aod.MacType == MacType.MAC)
            {
                return aod.Macs.Contains(mac);
            }
            else if (aod.MacType == MacType.Range)
            {
                long start = Str2Long(aod.Macs.First());
                long finish = Str2Long(aod.Macs.Last());
                long mac_1 = Str2Long(mac);
                if (mac_1 >= start && mac_1 <= finish)
                    return true;
            }

            return false;
        }

        //字符串转换为长整形数
        private Int64 Str2Long(string value)
        {
            Int64 result = 0;
            // Upper-casing lets lower-case letters match KEYS. Each character is weighted by 36 to
            // the power of its distance from the end, so "1A" is 1*36 + 10 = 46. A character not
            // in KEYS has IndexOf -1 and subtracts its place value.
            value = value.ToUpper();
            for (int i = 0; i < value.Length; i++)
            {
                int digitValue = value.Length - i - 1;
                result += KEYS.IndexOf(value[i]) * Pow(KEYS.Length, digitValue);
            }
            return result;
        }

        //乘方运算
        private Int64 Pow(Int64 baseNo, Int64 x)
        {
            // Repeated multiplication; an exponent of zero or less returns 1.
            Int64 result = 1;
            while (x > 0)
            {
                result *= baseNo;
                x--;
            }
            return result;
        }
    }//end of class

}
