// Stand-in for Sylara.Web.Proxy.ProxyServer, the maker's HTTP proxy (a Titanium-style explicit
// proxy with a reverse-tunnel extension). Each endpoint is a TcpListener that runs while the
// server runs. A request that reaches an endpoint goes through BeforeRequest; unless a handler put
// a cached response in place, it is answered 502 Bad Gateway: the library would relay it over the
// device tunnel registered in SessionManager for that endpoint's port, but nothing here registers
// one (see Ext/SessionManager.cs). Then BeforeResponse, the answer to the client, and
// AfterResponse. It connects nowhere, and refuses CONNECT (no HTTPS interception here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Sylara.Web.Proxy.EventArguments;
using Sylara.Web.Proxy.Http;
using Sylara.Web.Proxy.Models;

namespace Sylara.Web.Proxy
{
    public class ProxyServer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly List<ProxyEndPoint> _endPoints = new List<ProxyEndPoint>();
        private readonly Dictionary<int, TcpListener> _listeners = new Dictionary<int, TcpListener>();
        private readonly Dictionary<int, List<TcpClient>> _clients = new Dictionary<int, List<TcpClient>>();
        private volatile bool _running;

        /// <summary>
        /// The flags say whether a root certificate should be trusted for HTTPS decryption (user
        /// store, machine store, as administrator); this stand-in decrypts nothing, so none is made.
        /// </summary>
        public ProxyServer(bool userTrustRootCertificate = true, bool machineTrustRootCertificate = false, bool trustRootCertificateAsAdmin = false)
        {
        }

        /// <summary>
        /// Whether requests without a tunnel may go to an upstream gateway. Kept as set; there is no
        /// upstream here, so such requests are answered 502.
        /// </summary>
        public bool ForwardToUpstreamGateway { get; set; }

        public event AsyncEventHandler<SessionEventArgs> BeforeRequest;

        public event AsyncEventHandler<SessionEventArgs> BeforeResponse;

        public event AsyncEventHandler<SessionEventArgs> AfterResponse;

        /// <summary>A copy of the endpoint list.</summary>
        public List<ProxyEndPoint> ProxyEndPoints
        {
            get
            {
                lock (_lock)
                {
                    return _endPoints.ToList();
                }
            }
        }

        /// <summary>True while the endpoints listen. Setting false stops them (as Stop); true starts them (as Start).</summary>
        public bool HdlerRunning
        {
            get { return _running; }
            set
            {
                if (value)
                    Start();
                else
                    Stop();
            }
        }

        /// <summary>
        /// Adds an endpoint, listening at once if the server runs. A port that already has an
        /// endpoint keeps the one it has. Throws SocketException when the port cannot be bound.
        /// </summary>
        public void AddEndPoint(ProxyEndPoint endPoint)
        {
            if (endPoint == null)
                throw new ArgumentNullException("endPoint");
            lock (_lock)
            {
                if (_endPoints.Any(p => p.Port == endPoint.Port))
                    return;
                if (_running)
                    Listen(endPoint);
                _endPoints.Add(endPoint);
            }
        }

        /// <summary>Stops listening on the endpoint and closes its client connections.</summary>
        public void RemoveEndPoint(ProxyEndPoint endPoint)
        {
            if (endPoint == null)
                return;
            lock (_lock)
            {
                _endPoints.Remove(endPoint);
                StopListening(endPoint.Port);
            }
            DestroyThread(endPoint.Port);
        }

        /// <summary>Starts listening on every endpoint.</summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running)
                    return;
                try
                {
                    foreach (ProxyEndPoint endPoint in _endPoints)
                    {
                        Listen(endPoint);
                    }
                }
                catch
                {
                    foreach (int port in _listeners.Keys.ToList())
                    {
                        StopListening(port);
                    }
                    throw;
                }
                _running = true;
            }
        }

        /// <summary>Stops every listener and closes all client connections; endpoints are kept.</summary>
        public void Stop()
        {
            List<int> ports;
            lock (_lock)
            {
                _running = false;
                ports = _listeners.Keys.ToList();
                foreach (int port in ports)
                {
                    StopListening(port);
                }
                ports = _clients.Keys.ToList();
            }
            foreach (int port in ports)
            {
                DestroyThread(port);
            }
        }

        /// <summary>
        /// The application marks the last exchange on the port as finished (true) or not (false).
        /// In the library a relay over the port's tunnel waits for true; nothing is relayed here
        /// (no tunnel is ever registered), so nothing waits and the mark is not kept.
        /// </summary>
        public void SetClientHdlIsFinishedOne(int port, bool finished)
        {
        }

        /// <summary>Closes the client connections accepted on the port, ending their handler threads.</summary>
        public void DestroyThread(int port)
        {
            List<TcpClient> clients;
            lock (_lock)
            {
                if (!_clients.TryGetValue(port, out clients))
                    return;
                _clients.Remove(port);
            }
            foreach (TcpClient client in clients)
            {
                try
                {
                    client.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }

        #region Listening

        private void Listen(ProxyEndPoint endPoint)
        {
            var listener = new TcpListener(endPoint.IpAddress ?? IPAddress.Any, endPoint.Port);
            listener.Start();
            _listeners[endPoint.Port] = listener;
            var thread = new Thread(() => AcceptLoop(endPoint, listener));
            thread.IsBackground = true;
            thread.Name = "proxy-accept-" + endPoint.Port;
            thread.Start();
        }

        private void StopListening(int port)
        {
            TcpListener listener;
            if (_listeners.TryGetValue(port, out listener))
            {
                _listeners.Remove(port);
                listener.Stop();
            }
        }

        private void AcceptLoop(ProxyEndPoint endPoint, TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                lock (_lock)
                {
                    List<TcpClient> list;
                    if (!_clients.TryGetValue(endPoint.Port, out list))
                        _clients[endPoint.Port] = list = new List<TcpClient>();
                    list.Add(client);
                }
                var thread = new Thread(() => HandleClient(endPoint, client));
                thread.IsBackground = true;
                thread.Name = "proxy-client-" + endPoint.Port;
                thread.Start();
            }
        }

        #endregion

        #region Exchanges

        private void HandleClient(ProxyEndPoint endPoint, TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (_running)
                {
                    Request request;
                    try
                    {
                        request = HttpIo.ReadRequest(stream);
                    }
                    catch (InvalidDataException ex)
                    {
                        HttpIo.WriteResponse(stream, HttpIo.MakeResponse(400, "Bad Request", ex.Message));
                        break;
                    }
                    if (request == null || !Exchange(endPoint, stream, request))
                        break;
                }
            }
            catch (Exception)
            {
                // The client went away or its connection was closed (DestroyThread, Stop).
            }
            finally
            {
                lock (_lock)
                {
                    List<TcpClient> list;
                    if (_clients.TryGetValue(endPoint.Port, out list))
                        list.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>One request and its answer; true when the client connection stays open.</summary>
        private bool Exchange(ProxyEndPoint endPoint, NetworkStream clientStream, Request request)
        {
            var webSession = new HttpWebClient(request);
            var args = new SessionEventArgs(endPoint, webSession);
            if (string.Equals(request.Method, "CONNECT", StringComparison.OrdinalIgnoreCase))
            {
                HttpIo.WriteResponse(clientStream, HttpIo.MakeResponse(501, "Not Implemented", "HTTPS tunnels are not served by this proxy"));
                return false;
            }

            Raise(BeforeRequest, args);
            Response cached = webSession.Response;
            if (cached == null || !cached.IsBodyCached || cached.StatusCode == 0)
            {
                // No device tunnel is registered for any port (see Ext/SessionManager.cs).
                webSession.Response = HttpIo.MakeResponse(502, "Bad Gateway", "No device tunnel on proxy port " + endPoint.Port);
            }
            Answer(clientStream, args);
            Raise(AfterResponse, args);

            bool keepAlive = !request.HasToken("Connection", "close") && !request.HasToken("Proxy-Connection", "close")
                && !webSession.Response.HasToken("Connection", "close") && request.HttpVersion != "HTTP/1.0";
            request.ReleaseBody();
            webSession.Response.ReleaseBody();
            return keepAlive;
        }

        private void Answer(NetworkStream clientStream, SessionEventArgs args)
        {
            Raise(BeforeResponse, args);
            HttpIo.WriteResponse(clientStream, args.WebSession.Response);
        }

        /// <summary>Awaits each handler in turn; a handler's exception is kept in args.Exception.</summary>
        private void Raise(AsyncEventHandler<SessionEventArgs> handlers, SessionEventArgs args)
        {
            if (handlers == null)
                return;
            foreach (AsyncEventHandler<SessionEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    if (args.Exception == null)
                        args.Exception = ex;
                }
            }
        }

        #endregion
    }
}
