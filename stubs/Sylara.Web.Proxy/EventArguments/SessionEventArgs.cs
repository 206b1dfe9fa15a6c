// Stand-in for Sylara.Web.Proxy's event arguments: what a handler of ProxyServer.BeforeRequest,
// BeforeResponse and AfterResponse sees of one exchange.
using System;
using System.Threading.Tasks;
using StreamExtended.Network;
using Sylara.Web.Proxy.Http;
using Sylara.Web.Proxy.Models;

namespace Sylara.Web.Proxy.EventArguments
{
    /// <summary>An event whose handlers are awaited one after another.</summary>
    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);

    public abstract class SessionEventArgsBase : EventArgs
    {
        internal SessionEventArgsBase(ProxyEndPoint endPoint, HttpWebClient webSession)
        {
            LocalEndPoint = endPoint;
            WebSession = webSession;
        }

        /// <summary>The proxy endpoint the client connected to.</summary>
        public ProxyEndPoint LocalEndPoint { get; private set; }

        public HttpWebClient WebSession { get; private set; }

        /// <summary>The error that ended the exchange, if any (the client then got a 502).</summary>
        public Exception Exception { get; internal set; }

        /// <summary>Bytes from the server side, raised while a WebSocket upgrade is piped through (sender: these args).</summary>
        public event EventHandler<DataEventArgs> DataReceived;

        /// <summary>Bytes from the client side, raised while a WebSocket upgrade is piped through (sender: these args).</summary>
        public event EventHandler<DataEventArgs> DataSent;

        internal void OnDataReceived(byte[] buffer, int offset, int count)
        {
            DataReceived?.Invoke(this, new DataEventArgs(buffer, offset, count));
        }

        internal void OnDataSent(byte[] buffer, int offset, int count)
        {
            DataSent?.Invoke(this, new DataEventArgs(buffer, offset, count));
        }
    }

    /// <summary>Arguments of an ordinary HTTP exchange.</summary>
    public class SessionEventArgs : SessionEventArgsBase
    {
        internal SessionEventArgs(ProxyEndPoint endPoint, HttpWebClient webSession)
            : base(endPoint, webSession)
        {
        }

        /// <summary>The request body (read in full by the proxy); afterwards Request.Body shows it.</summary>
        public Task<byte[]> GetRequestBody()
        {
            WebSession.Request.IsBodyRead = true;
            return Task.FromResult(WebSession.Request.RawBody ?? new byte[0]);
        }

        /// <summary>The response body; afterwards Response.Body shows it.</summary>
        public Task<byte[]> GetResponseBody()
        {
            WebSession.Response.IsBodyRead = true;
            return Task.FromResult(WebSession.Response.RawBody ?? new byte[0]);
        }
    }

    /// <summary>Arguments of a CONNECT request (HTTPS tunnel).</summary>
    public class TunnelConnectSessionEventArgs : SessionEventArgsBase
    {
        internal TunnelConnectSessionEventArgs(ProxyEndPoint endPoint, HttpWebClient webSession)
            : base(endPoint, webSession)
        {
        }
    }
}
