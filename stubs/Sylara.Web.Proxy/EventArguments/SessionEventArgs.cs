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

        /// <summary>The first exception an event handler threw in the exchange, if any.</summary>
        public Exception Exception { get; internal set; }

        /// <summary>
        /// Bytes from the server side of a piped WebSocket upgrade (sender: these args). Only a
        /// relay over a device tunnel pipes one; none is relayed here, so it is never raised and
        /// handlers are not kept.
        /// </summary>
        public event EventHandler<DataEventArgs> DataReceived { add { } remove { } }

        /// <summary>Bytes from the client side of a piped WebSocket upgrade; never raised here, as DataReceived.</summary>
        public event EventHandler<DataEventArgs> DataSent { add { } remove { } }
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
