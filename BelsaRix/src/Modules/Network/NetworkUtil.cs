using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BelsaRix.Config;

namespace BelsaRix.Modules.Network
{
    /// <summary>
    /// The server's own addresses (configured in SystemConfig.xml and found on the network
    /// adapters) and simple address checks.
    /// </summary>
    public static class NetworkUtil
    {
        private const int PING_TIMEOUT = 1000;
        private static readonly object _configLock = new object();
        private static SystemConfig _config = null;
        private static DateTime _configStamp = DateTime.MinValue;

        /// <summary>
        /// The first entry of SystemConfig.xml, re-read when the file changes; a config with
        /// the defaults when the file is missing or unreadable. Never null.
        /// </summary>
        public static SystemConfig GetSystemConfig()
        {
            lock (_configLock)
            {
                try
                {
                    string file = SystemConfig.SYSTEM_CONFIG_FILE;
                    DateTime stamp = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
                    if (_config == null || stamp != _configStamp)
                    {
                        SystemConfigList list = SystemConfigList.Read(file);
                        _config = list != null && list.Count > 0 ? list[0] : new SystemConfig();
                        _configStamp = stamp;
                    }
                }
                catch
                {
                    if (_config == null)
                        _config = new SystemConfig();
                }
                return _config;
            }
        }

        /// <summary>
        /// The configured server IP, or null when none (or no valid IP) is set.
        /// </summary>
        public static string GetServerIp()
        {
            string ip = GetSystemConfig().ServerIp;
            return IsIP(ip) ? ip.Trim() : null;
        }

        /// <summary>
        /// The configured web port; 0 when none is set.
        /// </summary>
        public static int GetServerPort()
        {
            return GetSystemConfig().ServerPort;
        }

        /// <summary>
        /// The host devices are told to reach the server by: the configured domain, else the
        /// server IP, else this machine's address; empty when none is known.
        /// </summary>
        public static string GetDomain()
        {
            SystemConfig config = GetSystemConfig();
            if (config.Domain != null && config.Domain.Trim().Length > 0)
                return config.Domain.Trim();
            return GetServerIp() ?? GetLocalIp() ?? string.Empty;
        }

        /// <summary>
        /// The IIS site name the application runs as (SystemConfig WebSiteName).
        /// </summary>
        public static string GetWebsiteName()
        {
            return GetSystemConfig().WebSiteName;
        }

        /// <summary>
        /// IPv4 address of the first Ethernet or Wi-Fi adapter that is up and has a gateway,
        /// else the first valid local address; null when there is none.
        /// </summary>
        public static string GetLocalIp()
        {
            try
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (item.OperationalStatus != OperationalStatus.Up
                        || (item.NetworkInterfaceType != NetworkInterfaceType.Ethernet
                            && item.NetworkInterfaceType != NetworkInterfaceType.Wireless80211))
                        continue;
                    IPInterfaceProperties props = item.GetIPProperties();
                    GatewayIPAddressInformation gw = props.GatewayAddresses.FirstOrDefault();
                    if (gw == null || gw.Address.Equals(IPAddress.Any))
                        continue;
                    UnicastIPAddressInformation ip = props.UnicastAddresses
                        .FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (ip != null)
                        return ip.Address.ToString();
                }
            }
            catch
            {
            }
            return GetValidLocalIps().FirstOrDefault();
        }

        /// <summary>
        /// IPv4 addresses of every adapter that is up, loopback excluded.
        /// </summary>
        public static List<string> GetValidLocalIps()
        {
            List<string> ips = new List<string>();
            try
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (item.OperationalStatus != OperationalStatus.Up || item.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                        {
                            string text = ip.Address.ToString();
                            if (!ips.Contains(text))
                                ips.Add(text);
                        }
                    }
                }
            }
            catch
            {
            }
            return ips;
        }

        /// <summary>
        /// True when the address answers a ping within a second.
        /// </summary>
        public static bool IPAccessible(string ip)
        {
            IPAddress address;
            if (!IsIP(ip) || !IPAddress.TryParse(ip.Trim(), out address))
                return false;
            try
            {
                using (Ping ping = new Ping())
                {
                    return ping.Send(address, PING_TIMEOUT).Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when both IPv4 addresses are in the same subnet, by the mask of the local
        /// adapter holding either address (255.255.255.0 when neither is local).
        /// </summary>
        public static bool IsSameLanNet(IPAddress ip1, IPAddress ip2)
        {
            if (ip1 == null || ip2 == null || ip1.AddressFamily != AddressFamily.InterNetwork
                || ip2.AddressFamily != AddressFamily.InterNetwork)
                return false;
            IPAddress mask = GetLocalMask(ip2) ?? GetLocalMask(ip1) ?? new IPAddress(new byte[] { 255, 255, 255, 0 });
            byte[] a = ip1.GetAddressBytes();
            byte[] b = ip2.GetAddressBytes();
            byte[] m = mask.GetAddressBytes();
            for (int i = 0; i < 4; i++)
            {
                if ((a[i] & m[i]) != (b[i] & m[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True for an IPv4 address in dotted form ("192.168.1.2") or an IPv6 address; host
        /// names and shortened forms such as "10" are not IPs.
        /// </summary>
        public static bool IsIP(string text)
        {
            if (text == null || text.Trim().Length == 0)
                return false;
            text = text.Trim();
            IPAddress address;
            if (!IPAddress.TryParse(text, out address))
                return false;
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return text.Contains(":");
            return address.AddressFamily == AddressFamily.InterNetwork && text.Split('.').Length == 4;
        }

        private static IPAddress GetLocalMask(IPAddress ip)
        {
            try
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation info in item.GetIPProperties().UnicastAddresses)
                    {
                        if (info.Address.Equals(ip) && info.IPv4Mask != null && !info.IPv4Mask.Equals(IPAddress.Any))
                            return info.IPv4Mask;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
