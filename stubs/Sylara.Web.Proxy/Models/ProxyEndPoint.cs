// Stand-in for Sylara.Web.Proxy's endpoint models: an address and port where the proxy listens.
using System.Net;

namespace Sylara.Web.Proxy.Models
{
    public abstract class ProxyEndPoint
    {
        protected ProxyEndPoint(IPAddress ipAddress, int port)
        {
            IpAddress = ipAddress;
            Port = port;
        }

        public IPAddress IpAddress { get; private set; }

        public int Port { get; private set; }
    }

    /// <summary>An endpoint that clients use as their configured (explicit) HTTP proxy.</summary>
    public class ExplicitProxyEndPoint : ProxyEndPoint
    {
        /// <summary>decryptSsl asks for HTTPS decryption; the stand-in never decrypts (CONNECT is refused), so it is not kept.</summary>
        public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl = true)
            : base(ipAddress, port)
        {
        }
    }
}
