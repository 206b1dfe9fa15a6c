// Stand-in for Sylara.Web.Proxy's reverse-tunnel extension. A device (CPE) that cannot be reached
// directly connects out to the server; that TCP connection is its SessionInfo. Registered under a
// proxy endpoint port, it carries the requests that reach that port to the device. When a tunnel
// breaks, DestroyResourceEvent tells the application which port to free.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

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

        /// <summary>The proxy's use of Client (made on the first relayed request); dispose it before closing Client.</summary>
        public TunnelConnection Connection { get; internal set; }
    }

    /// <summary>
    /// Relays whole HTTP exchanges over a device connection, one at a time (a single TCP stream
    /// cannot interleave them).
    /// </summary>
    public class TunnelConnection : IDisposable
    {
        private readonly TcpClient _client;
        private readonly object _lock = new object();
        private bool _disposed;

        internal TunnelConnection(TcpClient client)
        {
            _client = client;
        }

        internal Stream GetStream()
        {
            if (_disposed)
                throw new ObjectDisposedException("TunnelConnection");
            return _client.GetStream();
        }

        internal object SyncRoot
        {
            get { return _lock; }
        }

        internal bool Disposed
        {
            get { return _disposed; }
        }

        /// <summary>Stops relaying; a request waiting for the tunnel then fails. The TcpClient stays open.</summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }

    /// <summary>Registry of device tunnels by proxy endpoint port.</summary>
    public class SessionManager
    {
        private static SessionManager _instance;
        private static readonly object InstanceLock = new object();
        private readonly Dictionary<int, SessionInfo> _sessions = new Dictionary<int, SessionInfo>();

        /// <summary>Raised with the endpoint port whose tunnel broke.</summary>
        public static event DestroyResourceHandler DestroyResourceEvent;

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

        /// <summary>Registers (or replaces) the tunnel used for requests that reach the given endpoint port.</summary>
        public void AddSessionInfo(int port, SessionInfo sessionInfo)
        {
            if (sessionInfo == null)
                throw new ArgumentNullException("sessionInfo");
            lock (_sessions)
            {
                _sessions[port] = sessionInfo;
            }
        }

        public SessionInfo GetSessionInfoByPort(int port)
        {
            lock (_sessions)
            {
                SessionInfo info;
                return _sessions.TryGetValue(port, out info) ? info : null;
            }
        }

        public void DeleteSessionInfoByPort(int port)
        {
            lock (_sessions)
            {
                _sessions.Remove(port);
            }
        }

        /// <summary>The tunnel of a port broke: tell the application (on a pool thread).</summary>
        internal void ReportBroken(int port)
        {
            DestroyResourceHandler handler = DestroyResourceEvent;
            if (handler != null)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        handler(port);
                    }
                    catch (Exception)
                    {
                        // The application's clean-up failing must not end the proxy.
                    }
                });
        }

        /// <summary>The tunnel connection of a session, made on first use.</summary>
        internal static TunnelConnection GetConnection(SessionInfo info)
        {
            lock (info)
            {
                if (info.Connection == null && info.Client != null)
                    info.Connection = new TunnelConnection(info.Client);
                return info.Connection;
            }
        }
    }
}
