using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PhonebookServer.Utils
{
    public class NetworkUtil
    {
        /// <summary>
        /// IPv4 addresses of the adapters that are up (loopback last).
        /// </summary>
        public static List<string> GetAllIP()
        {
            List<string> ips = new List<string>();
            List<string> loopback = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        continue;
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        string text = ip.Address.ToString();
                        if (IPAddress.IsLoopback(ip.Address))
                        {
                            if (!loopback.Contains(text))
                                loopback.Add(text);
                        }
                        else if (!ips.Contains(text))
                            ips.Add(text);
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
            ips.AddRange(loopback);
            return ips;
        }

        /// <summary>
        /// True when a TCP listener or connection on this machine uses the port (or it cannot be
        /// bound).
        /// </summary>
        public static bool PortInUse(int port)
        {
            try
            {
                IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
                if (props.GetActiveTcpListeners().Any(x => x.Port == port)
                    || props.GetActiveTcpConnections().Any(x => x.LocalEndPoint.Port == port))
                    return true;
            }
            catch (Exception)
            {
            }
            TcpListener listener = null;
            try
            {
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
            finally
            {
                if (listener != null)
                    listener.Stop();
            }
        }
    }
}
