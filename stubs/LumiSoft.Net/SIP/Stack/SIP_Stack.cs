// Stand-in for LumiSoft.Net's SIP_Stack, on UDP only (RFC 3261 transport and transaction layers,
// as far as SolmeRo needs them). Start binds one socket per UDP BindInfo (address reuse and
// broadcast on) and receives on it asynchronously (no thread blocks in a receive, so a Mono
// process exits at once). A received request is raised as RequestReceived (on a pool thread)
// with a server transaction whose responses go back to the address and port the request came
// from (RFC 3581 style). A received response is handed to the client transaction
// (SIP_RequestSender) named by the branch of its top Via; others are dropped, like datagrams that
// are no SIP message.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    public class SIP_Stack : IDisposable
    {
        private const int MAX_DATAGRAM = 65535;

        private readonly object _lock = new object();
        private readonly List<Socket> _sockets = new List<Socket>();
        private readonly Dictionary<string, SIP_RequestSender> _clientTransactions = new Dictionary<string, SIP_RequestSender>();
        private bool _running = false;

        public IPBindInfo[] BindInfo { get; set; }

        public event EventHandler<SIP_RequestReceivedEventArgs> RequestReceived = null;

        /// <summary>
        /// Binds the UDP sockets; a bind failure (e.g. port in use) throws and leaves the stack
        /// stopped.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_running)
                    return;
                try
                {
                    foreach (IPBindInfo bind in BindInfo ?? new IPBindInfo[0])
                    {
                        if (bind.Protocol != BindInfoProtocol.UDP)
                            continue;
                        Socket socket = new Socket(bind.IP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                        _sockets.Add(socket);
                        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        socket.EnableBroadcast = true;
                        socket.Bind(new IPEndPoint(bind.IP, bind.Port));
                    }
                }
                catch
                {
                    CloseSockets();
                    throw;
                }
                _running = true;
                foreach (Socket socket in _sockets)
                {
                    BeginReceive(socket);
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _running = false;
                CloseSockets();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// A response to the request: its Via fields, From, To (with a tag added to a final
        /// response that has none), Call-ID and CSeq. statusCode_reasonText is e.g. "200 OK".
        /// </summary>
        public SIP_Response CreateResponse(string statusCode_reasonText, SIP_Request request)
        {
            string[] status = (statusCode_reasonText ?? "").Trim().Split(new char[] { ' ' }, 2);
            int code;
            if (!int.TryParse(status[0], out code) || code < 100 || code > 699)
                throw new ArgumentException("Invalid status code: " + statusCode_reasonText);
            SIP_Response response = new SIP_Response(code, status.Length > 1 ? status[1] : "");
            foreach (string via in request.GetAll("Via"))
            {
                response.Add("Via", via);
            }
            response.Add("From", request.GetFirst("From"));
            string to = request.GetFirst("To");
            if (to != null && code >= 200 && to.IndexOf(";tag=", StringComparison.OrdinalIgnoreCase) < 0)
                to += ";tag=" + NewToken(10);
            response.Add("To", to);
            response.Add("Call-ID", request.GetFirst("Call-ID"));
            response.Add("CSeq", request.GetFirst("CSeq"));
            return response;
        }

        /// <summary>
        /// A new out-of-dialog request to "to" from "from": request URI, To, From with a tag, a
        /// new Call-ID, CSeq 1, Max-Forwards and a Contact of the from address. The Via is added
        /// when it is sent.
        /// </summary>
        public SIP_Request CreateRequest(string method, SIP_t_NameAddress to, SIP_t_NameAddress from)
        {
            SIP_Request request = new SIP_Request(method);
            request.RequestLine.Uri = to.Uri;
            request.Add("Max-Forwards", "70");
            request.Add("To", to.ToStringValue());
            request.Add("From", from.ToStringValue() + ";tag=" + NewToken(10));
            SIP_Uri fromUri = from.Uri as SIP_Uri;
            request.Add("Call-ID", NewToken(20) + (fromUri != null && fromUri.Host.Length > 0 ? "@" + fromUri.Host : ""));
            request.Add("CSeq", "1 " + request.RequestLine.Method);
            request.Add("Contact", "<" + from.Uri + ">");
            return request;
        }

        public SIP_RequestSender CreateRequestSender(SIP_Request request)
        {
            return new SIP_RequestSender(this, request);
        }

        internal static string NewToken(int length)
        {
            return Guid.NewGuid().ToString("N").Substring(0, length);
        }

        /// <summary>
        /// "host:port" for a Via sent towards the destination: the bound address, or for a socket
        /// bound to any address, the local address the system routes the destination from.
        /// </summary>
        internal string GetSentBy(IPEndPoint destination)
        {
            IPEndPoint local = (IPEndPoint)GetSocket(destination).LocalEndPoint;
            IPAddress address = local.Address;
            if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            {
                using (Socket probe = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    probe.Connect(destination); // UDP connect sends nothing
                    address = ((IPEndPoint)probe.LocalEndPoint).Address;
                }
            }
            string host = address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + address + "]" : address.ToString();
            return host + ":" + local.Port;
        }

        internal void Send(byte[] data, IPEndPoint destination)
        {
            GetSocket(destination).SendTo(data, destination);
        }

        internal void AddClientTransaction(string branch, SIP_RequestSender sender)
        {
            lock (_clientTransactions)
            {
                _clientTransactions[branch] = sender;
            }
        }

        internal void RemoveClientTransaction(string branch)
        {
            lock (_clientTransactions)
            {
                _clientTransactions.Remove(branch);
            }
        }

        private Socket GetSocket(IPEndPoint destination)
        {
            lock (_lock)
            {
                Socket socket = _sockets.Find(s => s.AddressFamily == destination.AddressFamily);
                if (!_running || socket == null)
                    throw new InvalidOperationException("The SIP stack has no running socket for " + destination + ".");
                return socket;
            }
        }

        private void CloseSockets()
        {
            foreach (Socket socket in _sockets)
            {
                socket.Close();
            }
            _sockets.Clear();
        }

        private void BeginReceive(Socket socket)
        {
            byte[] buffer = new byte[MAX_DATAGRAM];
            EndPoint remote = AnyEndPoint(socket);
            try
            {
                socket.BeginReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remote, ar => EndReceive(socket, buffer, ar), null);
            }
            catch (ObjectDisposedException)
            {
                // stopped
            }
        }

        /// <summary>
        /// Runs on a pool thread: takes the datagram, starts the next receive, then processes it.
        /// </summary>
        private void EndReceive(Socket socket, byte[] buffer, IAsyncResult ar)
        {
            EndPoint remote = AnyEndPoint(socket);
            int length;
            try
            {
                length = socket.EndReceiveFrom(ar, ref remote);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                if (_running)
                    BeginReceive(socket);
                return;
            }
            byte[] data = new byte[length];
            Array.Copy(buffer, data, length);
            BeginReceive(socket);
            Process(socket, data, (IPEndPoint)remote);
        }

        private static EndPoint AnyEndPoint(Socket socket)
        {
            return new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        }

        private void Process(Socket socket, byte[] data, IPEndPoint remote)
        {
            try
            {
                if (data.Length >= 4 && Encoding.ASCII.GetString(data, 0, 4).Equals("SIP/", StringComparison.OrdinalIgnoreCase))
                {
                    SIP_Response response = SIP_Response.Parse(data);
                    SIP_RequestSender sender = null;
                    lock (_clientTransactions)
                    {
                        _clientTransactions.TryGetValue(GetBranch(response.GetFirst("Via")) ?? "", out sender);
                    }
                    if (sender != null)
                        sender.OnResponse(response);
                }
                else
                {
                    SIP_Request request = SIP_Request.Parse(data, remote);
                    EventHandler<SIP_RequestReceivedEventArgs> handler = RequestReceived;
                    if (handler != null)
                        handler(this, new SIP_RequestReceivedEventArgs(request, new SIP_ServerTransaction(socket, remote)));
                }
            }
            catch (FormatException)
            {
                // not a SIP message: dropped
            }
        }

        internal static string GetBranch(string via)
        {
            if (via == null)
                return null;
            foreach (string param in via.Split(';'))
            {
                string p = param.Trim();
                if (p.StartsWith("branch=", StringComparison.OrdinalIgnoreCase))
                    return p.Substring(7).Trim();
            }
            return null;
        }
    }

    public class SIP_RequestReceivedEventArgs : EventArgs
    {
        internal SIP_RequestReceivedEventArgs(SIP_Request request, SIP_ServerTransaction serverTransaction)
        {
            Request = request;
            ServerTransaction = serverTransaction;
        }

        public SIP_Request Request { get; private set; }

        public SIP_ServerTransaction ServerTransaction { get; private set; }
    }

    /// <summary>
    /// Answers one received request: responses go to where the request came from, through the
    /// socket it arrived on.
    /// </summary>
    public class SIP_ServerTransaction
    {
        private readonly Socket _socket;
        private readonly IPEndPoint _remote;

        internal SIP_ServerTransaction(Socket socket, IPEndPoint remote)
        {
            _socket = socket;
            _remote = remote;
        }

        public void SendResponse(SIP_Response response)
        {
            _socket.SendTo(response.ToByteData(), _remote);
        }
    }
}
