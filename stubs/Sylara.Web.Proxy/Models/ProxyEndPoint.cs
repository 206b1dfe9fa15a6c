// Stand-in for Sylara.Web.Proxy's endpoint models: an address and port where the proxy listens.
using System.Net;

namespace Sylara.Web.Proxy.Models
{
    public abstract class ProxyEndPoint
    {
        protected ProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl)
        {
            IpAddress = ipAddress;
            Port = port;
            DecryptSsl = decryptSsl;
        }

        public IPAddress IpAddress { get; private set; }

        public int Port { get; private set; }

        /// <summary>Asked for by the caller; the stand-in never decrypts HTTPS (CONNECT is refused).</summary>
        public bool DecryptSsl { get; private set; }
    }

    /// <summary>An endpoint that clients use as their configured (explicit) HTTP proxy.</summary>
    public class ExplicitProxyEndPoint : ProxyEndPoint
    {
        public ExplicitProxyEndPoint(IPAddress ipAddress, int port, bool decryptSsl = true)
            : base(ipAddress, port, decryptSsl)
        {
        }
    }
}
