/*
 * Keeps a cached description of one active IPv4 interface and offers helpers for ports, broadcast
 * addresses and the host's address. The cache is a static dictionary keyed ip, mask, mac and
 * routes. GetNetInfo fills it lazily from the first Ethernet or Wi-Fi interface that is up and has
 * a non-zero gateway. ResetNetwork rebuilds it on each system address change once
 * NetworkListenerInit has subscribed. A static mutex is held around cache use in ResetNetwork,
 * GetLocalIp and GetSubNetMask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Net.Sockets;

namespace SolmeRo.NORVEVO
{
    class NetworkUtil : IDisposable
    {
        /// <summary>
        /// Null means no interface qualified; the "routes" entry holds the interface name, not a
        /// route.
        /// </summary>
        private static Dictionary<String, String> netInfo = null;
        private static Mutex mutex = new Mutex();

        /// <summary>
        /// Each call adds one more handler, so calling it twice resets the cache twice per address
        /// change.
        /// </summary>
        public static void NetworkListenerInit()
        {
            NetworkChange.NetworkAddressChanged +=
                new NetworkAddressChangedEventHandler(NetworkAddressChanged);
            GetNetInfo();
        }

        private static void NetworkAddressChanged(object sender, EventArgs e)
        {
            ResetNetwork();
        }
        
        /// <summary>
        /// True if the port is the local port of any active TCP connection, any TCP listener or any
        /// UDP listener, on any address. The result is only a snapshot.
        /// </summary>
        public static bool PortInUse(int port)
        {
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipProperties.GetActiveTcpConnections();
            IPEndPoint[] tcpListeners = ipProperties.GetActiveTcpListeners();
            IPEndPoint[] udpListeners = ipProperties.GetActiveUdpListeners();

            foreach (TcpConnectionInformation tcpi in tcpConnInfoArray)
            {
                if (tcpi.LocalEndPoint.Port == port)
                    return true;
            }
            foreach (IPEndPoint tcpl in tcpListeners)
            {
                if (tcpl.Port == port)
                    return true;
            }
            foreach (IPEndPoint udpl in udpListeners)
            {
                if (udpl.Port == port)
                    return true;
            }
            return false;
        }

        public static void ResetNetwork()
        {
            mutex.WaitOne();
            if (netInfo != null)
            {
                netInfo.Clear();
                netInfo = null;
            }
            GetNetInfo();
            mutex.ReleaseMutex();
        }

        private static Dictionary<String, String> GetNetInfo()
        {
            if (netInfo == null)
            {
                foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
                {
                    GatewayIPAddressInformation gw = item.GetIPProperties().GatewayAddresses
                        .FirstOrDefault();
                    if (gw != null && !gw.Address.ToString().Equals("0.0.0.0"))
                    {
                        if (item.NetworkInterfaceType == NetworkInterfaceType.Wireless80211
                            || item.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            if (item.OperationalStatus == OperationalStatus.Up)
                            {
                                foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                                {
                                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                                    {
                                        netInfo = new Dictionary<String, String>();
                                        netInfo.Add("ip", ip.Address.ToString());
                                        netInfo.Add("mask", ip.IPv4Mask.ToString());
                                        netInfo.Add("mac", item.GetPhysicalAddress().ToString());
                                        netInfo.Add("routes", item.Name);
                                        return netInfo;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return netInfo;
        }

        public static bool NetworkIsAvailable()
        {
            if (netInfo != null)
                return true;
            return false;
        }

        /// <summary>
        /// Returns null when no interface qualifies; holding the mutex keeps a concurrent
        /// ResetNetwork from clearing the dictionary between the lookup and the read.
        /// </summary>
        public static string GetLocalIp()
        {
            String localip = null;
            mutex.WaitOne();
            Dictionary<string,string> info = GetNetInfo();
            if( info != null )
                localip = info["ip"].Clone().ToString();
            mutex.ReleaseMutex();
            return localip;
        }

        public static String GetSubNetMask()
        {
            String subnet = null;
            mutex.WaitOne();
            Dictionary<String, String> info = GetNetInfo();
            if (info != null)
                subnet = info["mask"].Clone().ToString();
            mutex.ReleaseMutex();
            return subnet;
        }

        public static string GetCalBroadIP(String ip, String mask)
        {
            if (ip == null || mask == null)
                return null;
            byte[] ipByte = IPAddress.Parse(ip).GetAddressBytes();
            byte[] maskByte = IPAddress.Parse(mask).GetAddressBytes();

            for (int i = 0; i < ipByte.Length; i++)
            {
                ipByte[i] = (byte)(maskByte[i] & ipByte[i]);
            }

            for (int i = 0; i < ipByte.Length; i++)
            {
                ipByte[i] = (byte)(~maskByte[i] | ipByte[i]);
            }

            return new IPAddress(ipByte).ToString();
        }

        /// <summary>
        /// Counts upward from 7777 and returns the first port PortInUse reports free; the port is
        /// not reserved.
        /// </summary>
        public static int GetAvailablePort()
        {
            int port = 7777;
            while (PortInUse(port)) 
            { 
                Interlocked.Increment(ref port); 
            }
            return port;
        }

        /// <summary>
        /// Returns the first IPv4 address DNS gives for the local host name, or null if there is
        /// none; this can be a different address from the one GetNetInfo picks.
        /// </summary>
        public static IPAddress GetSVRIP()
        {
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return ip;
            }
            return null;
        }



        /// <summary>
        /// Disposes the static mutex shared by all callers, so the static methods that wait on it
        /// fail afterwards.
        /// </summary>
        public void Dispose()
        {
            if (mutex != null)
            {
                mutex.Dispose();
            }
        }
    }
}
