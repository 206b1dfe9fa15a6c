using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BelsaRix.Ipc.Cmd;
using MiraLin.Entity.Account;
using MiraLin.Entity.Device;
using MiraLin.Entity.Fdmp;
using MiraLin.Entity.Log;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.MaintenanceTests;

namespace Tests.Web
{
    /// <summary>
    /// The RENVIRA client (003) started for the signed-in account from the Home page; phones,
    /// FDMP devices and syslog played from 127.0.0.1.
    /// </summary>
    [Collection("web")]
    public class ClientTests
    {
        private readonly WebApp _app;

        public ClientTests(WebApp app) { _app = app; }

        private static bool Online()
        {
            var controller = new CmdController();
            return controller.CmdSend("RenviraClient_" + WebApp.Admin, new List<Cmd> { new Cmd { ClassName = "Power", MethodName = "CheckOnline" } })
                && controller.ResponseData == "True";
        }

        private static string Receive(UdpClient udp, string text)
        {
            udp.Client.ReceiveTimeout = 1000;
            for (DateTime until = DateTime.Now.AddSeconds(15); DateTime.Now < until;)
            {
                IPEndPoint from = null;
                try
                {
                    string message = Encoding.UTF8.GetString(udp.Receive(ref from));
                    if (message.Contains(text))
                        return message;
                }
                catch (SocketException) { }
            }
            return null;
        }

        private static string Subscribe(UdpClient phone, int sipPort, string mac, string model)
        {
            int port = ((IPEndPoint)phone.Client.LocalEndPoint).Port;
            string message = "SUBSCRIBE sip:" + mac + "@127.0.0.1:" + sipPort + " SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:" + port + ";branch=z9hG4bK" + Guid.NewGuid().ToString("N").Substring(0, 10) + ";rport\r\n"
                + "From: <sip:" + mac + "@127.0.0.1:" + port + ">;tag=t1\r\nTo: <sip:" + mac + "@127.0.0.1:" + sipPort + ">\r\nCall-ID: " + Guid.NewGuid().ToString("N") + "@127.0.0.1\r\n"
                + "CSeq: 1 SUBSCRIBE\r\nContact: <sip:" + mac + "@127.0.0.1:" + port + ">\r\nEvent: ua-profile;vendor=Acme;version=2.1.4" + (model == null ? "" : ";model=" + model)
                + "\r\nExpires: 0\r\nContent-Length: 0\r\n\r\n";
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            phone.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, sipPort));
            return Receive(phone, "SIP/2.0");
        }

        [Fact]
        public void TheClientDiscoversPhonesRebootsThemAndKeepsTheirSyslog()
        {
            var client = _app.SignIn();
            string ownerId = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            client.Http.GetAsync("/en-US/Home/StartRenvira").Wait();
            Assert.NotNull(WaitFor(() => Online() ? "online" : null));
            int sipPort = (int)JObject.Parse((string)client.Post("/en-US/Home/GetRenviraClientInfo")["Message"])["SipPort"];
            try
            {
                using (var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
                    string mac = "0c383e" + tag;
                    Assert.StartsWith("SIP/2.0 200 OK", Subscribe(phone, sipPort, mac, "X5S"));
                    Assert.NotNull(WaitFor(() => client.PostText("/en-US/Cpe/GetDeviceByPage", "start", "0", "search", mac).Contains(mac) ? "listed" : null));
                    Assert.Equal("X5S", new DeviceProxy().GetDeviceByMac(mac).Model);

                    Assert.StartsWith("SIP/2.0 200 OK", Subscribe(phone, sipPort, "0c383f" + tag, null));
                    Assert.StartsWith("SIP/2.0 200 OK", Subscribe(phone, sipPort, "0c38" + tag, "X5S"));
                    Thread.Sleep(1000);
                    Assert.Null(new DeviceProxy().GetDeviceByMac("0c383f" + tag));
                    Assert.Null(new DeviceProxy().GetDeviceByMac("0c38" + tag));

                    int phonePort = ((IPEndPoint)phone.Client.LocalEndPoint).Port;
                    client.Http.PostAsync("/en-US/Cpe/RebootDevices", new System.Net.Http.StringContent(
                        "[{\"DevMac\":\"" + mac + "\",\"RouteIp\":\"127.0.0.1\",\"RoutePort\":\"" + phonePort + "\"}]")).Wait();
                    string notify = Receive(phone, "NOTIFY");
                    Assert.Contains("reboot=true", notify);
                }

                using (var syslog = new UdpClient())
                {
                    byte[] line = Encoding.ASCII.GetBytes("warning[PROVISION],powermanager | 22 | mac:0c:38:3e:aa:bb:cc,ip:127.0.0.1,getconfigID:Active.4,action:config");
                    byte[] shortLine = Encoding.ASCII.GetBytes("warning[PROVISION],powermanager | 22");
                    byte[] spaced = Encoding.ASCII.GetBytes("warning[PROVISION],powermanager | 22 | mac:0c:38:3e:aa:bb:cd, ip:127.0.0.1, getconfigID:Active.5, action:config");
                    syslog.Send(shortLine, shortLine.Length, new IPEndPoint(IPAddress.Loopback, 514));
                    syslog.Send(line, line.Length, new IPEndPoint(IPAddress.Loopback, 514));
                    syslog.Send(spaced, spaced.Length, new IPEndPoint(IPAddress.Loopback, 514));
                }
                LogEntity log = WaitFor(() => (new LogProxy(ownerId).GetLogs(0, null, null) ?? new List<LogEntity>()).FirstOrDefault(l => l.User == "0C-38-3E-AA-BB-CC"));
                Assert.Equal("Config Id = Active.4", log.Remark);
                // fields may have a space after each comma
                Assert.Equal("Config Id = Active.5", WaitFor(() => (new LogProxy(ownerId).GetLogs(0, null, null) ?? new List<LogEntity>()).FirstOrDefault(l => l.User == "0C-38-3E-AA-BB-CD")).Remark);
            }
            finally
            {
                client.Http.GetAsync("/en-US/Home/StopRenvira").Wait();
            }
            Assert.False(Online());
        }

        [Fact]
        public void TheDevicesPageChecksDiscoversAndDeletesPhonesThroughTheClient()
        {
            var client = _app.SignIn();
            string mac = "0c383b" + Guid.NewGuid().ToString("N").Substring(0, 6);
            using (var lan = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5060)))   // phones' SIP port at BroadcastIp, the client's config; the client takes another
            {
                client.Http.GetAsync("/en-US/Home/StartRenvira").Wait();
                Assert.NotNull(WaitFor(() => Online() ? "online" : null));
                int sipPort = (int)JObject.Parse((string)client.Post("/en-US/Home/GetRenviraClientInfo")["Message"])["SipPort"];
                try
                {
                    using (var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    {
                        Assert.StartsWith("SIP/2.0 200 OK", Subscribe(phone, sipPort, mac, "X5S"));
                        DeviceEntity device = WaitFor(() => new DeviceProxy().GetDeviceByMac(mac));

                        client.Http.PostAsync("/en-US/Cpe/DevicesOnlineCheck", new System.Net.Http.StringContent("[{\"DevMac\":\"" + mac + "\"}]")).Wait();
                        Assert.Contains("/en-US/Acs/Index", Receive(phone, "NOTIFY"));

                        client.Post("/en-US/Cpe/DeviceDiscovery");
                        Assert.Contains("check-online", Receive(lan, "NOTIFY"));

                        Assert.Equal(200, (int)client.Post("/en-US/Cpe/DeleteDevices", "cpeIds[]", device.IdString)["StatusCode"]);
                        Assert.Null(new DeviceProxy().GetDeviceByMac(mac));
                        Assert.StartsWith("SIP/2.0 200 OK", Subscribe(phone, sipPort, mac, "X5S"));
                        Assert.NotNull(WaitFor(() => new DeviceProxy().GetDeviceByMac(mac)));   // the client forgot it, so it is new again
                    }
                }
                finally
                {
                    client.Http.GetAsync("/en-US/Home/StopRenvira").Wait();
                }
            }
        }

        [Fact]
        public void APhoneOfAnotherAccountThatSubscribesHereMovesToThisAccount()
        {
            var client = _app.SignIn();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6), mac = "0c383c" + tag;
            client.Post("/en-US/AccMgmt/AddSubAccount", "account", "{\"Username\":\"old" + tag + "\",\"Password\":\"secret7\",\"Email\":\"old" + tag + "@example.com\"}", "roleId", "none");
            string oldOwner = new AccountProxy().GetAccount("old" + tag).IdString, admin = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            new DeviceProxy().AddDevices(new List<DeviceEntity> { new DeviceEntity { Mac = mac, OwnerId = oldOwner, Model = "X5S", Vendor = "Acme" } });
            Assert.True(new CmdController().CmdSend("RENVIRA_SERVER", new List<Cmd> { new Cmd { ClassName = "RequestHandler", MethodName = "NewDeviceList", Params = new List<object> { mac } } }));

            client.Http.GetAsync("/en-US/Home/StartRenvira").Wait();
            Assert.NotNull(WaitFor(() => Online() ? "online" : null));
            int sipPort = (int)JObject.Parse((string)client.Post("/en-US/Home/GetRenviraClientInfo")["Message"])["SipPort"];
            try
            {
                using (var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    Assert.StartsWith("SIP/2.0 200 OK", Subscribe(phone, sipPort, mac, "X5S"));
                Assert.NotNull(WaitFor(() => new DeviceProxy().GetDeviceByMac(mac).OwnerId == admin ? "moved" : null));
                Thread.Sleep(2000);   // the server takes the move from the client's pipe

                var device = new Cpe(_app.Url, mac, WebApp.Admin, "-");
                Assert.Equal("200OK", device.Heartbeat("&version=3.0.9"));   // the server saves its copy of the device
                DeviceEntity saved = WaitFor(() => { var d = new DeviceProxy().GetDeviceByMac(mac); return d.Version == "3.0.9" ? d : null; });
                Assert.Equal(admin, saved.OwnerId);
            }
            finally
            {
                client.Http.GetAsync("/en-US/Home/StopRenvira").Wait();
            }
        }

        [Fact]
        public void FdmpDevicesThatAnswerAreStoredThenSetLocatedAndDeleted()
        {
            var client = _app.SignIn();
            client.Http.GetAsync("/en-US/Home/StartRenvira").Wait();
            Assert.NotNull(WaitFor(() => Online() ? "online" : null));
            string mac = "0c383d" + Guid.NewGuid().ToString("N").Substring(0, 6);
            try
            {
                using (var device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9700)))
                {
                    Assert.Equal(200, (int)client.Post("/en-US/Fdmp/FdmpDiscovery")["StatusCode"]);
                    IPEndPoint from = null;
                    device.Client.ReceiveTimeout = 10000;
                    Assert.Equal("DISCOVER", Encoding.ASCII.GetString(device.Receive(ref from)).Trim());
                    byte[] answer = Encoding.ASCII.GetBytes("DEVICE " + mac + " 127.0.0.1 255.0.0.0 127.0.0.1 127.0.0.1");
                    device.Send(answer, answer.Length, from);
                    Assert.Equal("127.0.0.1", WaitFor(() => new FdmpProxy().GetFdmpByMac(mac))?.Ip);

                    Assert.Equal(200, (int)client.Post("/en-US/Fdmp/FdmpSetIp", "mac", mac, "ip", "127.0.0.2", "netmask", "255.0.0.0", "gateway", "127.0.0.1", "dns", "127.0.0.1")["StatusCode"]);
                    Assert.StartsWith("SETIP " + mac + " 127.0.0.2", Encoding.ASCII.GetString(device.Receive(ref from)));
                    Assert.Equal(200, (int)client.Post("/en-US/Fdmp/FdmpLocate", "macs[]", mac, "type", "1")["StatusCode"]);
                    Assert.Equal("LOCATE " + mac + " 1", Encoding.ASCII.GetString(device.Receive(ref from)).Trim());

                    Assert.Equal(200, (int)client.Post("/en-US/Fdmp/DeleteFdmps", "fdmpIds[]", new FdmpProxy().GetFdmpByMac(mac).Id.ToString())["StatusCode"]);
                    Assert.Null(new FdmpProxy().GetFdmpByMac(mac));
                }
            }
            finally
            {
                client.Http.GetAsync("/en-US/Home/StopRenvira").Wait();
            }
        }
    }
}
