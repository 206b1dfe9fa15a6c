// Stand-in for Sylara.Web.Proxy's reverse-tunnel extension. In the library a device (CPE) that
// cannot be reached directly connects out to the server; that TCP connection is its SessionInfo,
// registered under a proxy endpoint port to carry the requests that reach that port. Nothing in
// this project registers one (002's ProxyController.SetupCpeListener and TryGetUserPort have no
// caller), so the registry here is always empty: GetSessionInfoByPort answers null and no tunnel
// is relayed or breaks.
// DestroyResourceEvent is kept for the application to subscribe to; only a broken tunnel raises it.
using System;
using System.Net.Sockets;

namespace Sylara.Web.Proxy.Ext
{
    public delegate void DestroyResourceHandler(int port);

    /// <summary>One device's reverse connection.</summary>
    public class SessionInfo
    {
        public string DeviceIp { get; set; }

        public string DeviceMac { get; set; }

        /// <summary>Address and port the device connected from.</summary>
        public string RemoteIp { get; set; }

        public int RemotePort { get; set; }

        /// <summary>Server port the device connected to.</summary>
        public int LocalPort { get; set; }

        /// <summary>The device's TCP connection.</summary>
        public TcpClient Client { get; set; }

        /// <summary>The proxy's use of Client; none is made here (no tunnel is relayed), so always null.</summary>
        public TunnelConnection Connection { get; }
    }

    /// <summary>
    /// The proxy's relaying over a device connection. The library makes one on the first relayed
    /// request; this stand-in relays none, so none is ever made.
    /// </summary>
    public sealed class TunnelConnection : IDisposable
    {
        private TunnelConnection()
        {
        }

        public void Dispose()
        {
        }
    }

    /// <summary>Registry of device tunnels by proxy endpoint port.</summary>
    public class SessionManager
    {
        private static SessionManager _instance;
        private static readonly object InstanceLock = new object();

        /// <summary>
        /// Raised with the endpoint port whose tunnel broke; never here (no tunnel is registered),
        /// so handlers are not kept.
        /// </summary>
        public static event DestroyResourceHandler DestroyResourceEvent { add { } remove { } }

        private SessionManager()
        {
        }

        public static SessionManager GetInstance()
        {
            lock (InstanceLock)
            {
                if (_instance == null)
                    _instance = new SessionManager();
                return _instance;
            }
        }

        public static SessionManager Instance
        {
            get { return _instance; }
        }

        /// <summary>The tunnel registered for the endpoint port: none, as nothing registers one.</summary>
        public SessionInfo GetSessionInfoByPort(int port)
        {
            return null;
        }

        /// <summary>Unregisters the port's tunnel; there is none to remove.</summary>
        public void DeleteSessionInfoByPort(int port)
        {
        }
    }
}
