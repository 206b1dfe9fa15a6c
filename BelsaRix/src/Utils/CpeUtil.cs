using System;
using System.Collections.Generic;
using System.Net;
using BelsaRix.Core;
using BelsaRix.Ipc.Cmd;
using BelsaRix.MountManagement.RenviraClient;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Device;

namespace BelsaRix.Utils
{
    /// <summary>
    /// TR-069 connection requests: asking a CPE to open a session with the ACS now, over its
    /// HTTP connection request URL, its UDP connection request address (STUN), or a SIP
    /// NOTIFY sent by the owner's RENVIRA client. Each goes only to the addresses the device
    /// data holds.
    /// </summary>
    public static class CpeUtil
    {
        /// <summary>
        /// Connection request credentials; ProvisionController provisions the same pair into
        /// ManagementServer.ConnectionRequestUsername/Password.
        /// </summary>
        public const string CONN_REQ_USERNAME = "dps";
        public const string CONN_REQ_PASSWORD = "<connection-request-password>";
        private const int HTTP_TIMEOUT = 5000;
        private const int DEFAULT_SIP_PORT = 5060;

        /// <summary>
        /// GET on the CPE's ConnectionRequestURL (answering a digest or basic challenge with
        /// the connection request credentials); true on a 2xx answer.
        /// </summary>
        public static bool NotifyCpeByHttp(string mac)
        {
            CpeEntity cpe = GetCpe(mac);
            Uri uri;
            if (cpe == null || cpe.CpeAddress == null
                || !Uri.TryCreate(cpe.CpeAddress.Trim(), UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || uri.Host == "0.0.0.0")
                return false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "GET";
                request.Timeout = HTTP_TIMEOUT;
                request.ReadWriteTimeout = HTTP_TIMEOUT;
                request.KeepAlive = false;
                request.AllowAutoRedirect = false;
                request.Credentials = new NetworkCredential(CONN_REQ_USERNAME, CONN_REQ_PASSWORD);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int code = (int)response.StatusCode;
                    return code >= 200 && code < 300;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queues a UDP connection request to the CPE's UDPConnectionRequestAddress on the
        /// STUN server; false when the server is not running, the device is in address
        /// conflict, or no address is known.
        /// </summary>
        public static bool NotifyCpeByUdp(string mac)
        {
            if (mac == null || mac.Trim().Length == 0 || UdpServer.Instance == null)
                return false;
            return UdpServer.Instance.AddRequest(mac);
        }

        /// <summary>
        /// Asks the user's RENVIRA client to send the device a SIP NOTIFY "acs-request" with the
        /// ACS URL, to the route address the device registered from (its own IP and port 5060
        /// when no route is known); true when the client accepted it.
        /// </summary>
        public static bool NotifyCpeBySip(string mac, string user, string acsUrl)
        {
            if (user == null || user.Trim().Length == 0 || acsUrl == null)
                return false;
            DeviceEntity device = DeviceUtil.FindDevice(mac);
            if (device == null)
                return false;
            string destIp = device.RouteIp;
            int destPort = device.RoutePort;
            if (destIp == null || destIp.Trim().Length == 0)
            {
                destIp = device.Ip;
                destPort = DEFAULT_SIP_PORT;
            }
            if (destIp == null || destIp.Trim().Length == 0)
                return false;
            if (destPort <= 0 || destPort > 65535)
                destPort = DEFAULT_SIP_PORT;
            Cmd cmd = new Cmd();
            cmd.ClassName = "SIPHandler";
            cmd.MethodName = "AcsNotify";
            cmd.Params = new List<object>() { destIp.Trim(), destPort, acsUrl };
            CmdController controller = new CmdController();
            return controller.CmdSend(RenviraClientUtil.GetPipeName(user), new List<Cmd>() { cmd })
                && controller.ResponseData == "True";
        }

        private static CpeEntity GetCpe(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            return DeviceUtil.FindCpe(mac);
        }
    }
}
