using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using BelsaRix.Ipc.Cmd;
using MiraLin.Entity.Account;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MiraLin.Entity.Rule;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;
using static Tests.Web.MaintenanceTests;

namespace Tests.Web
{
    /// <summary>The servers beside the pages: heartbeats, action events, monitors, rules, online checks and alert mails.</summary>
    [Collection("web")]
    public class ServerTests
    {
        private readonly WebApp _app;

        public ServerTests(WebApp app) { _app = app; }

        [Fact]
        public void HeartbeatsUpdateKnownDevicesAndOnlyAnswerUnknownOnes()
        {
            var client = _app.SignIn();
            var unknown = new Cpe(_app.Url, "0c19" + Guid.NewGuid().ToString("N").Substring(0, 8), WebApp.Admin, "");
            Assert.Equal("200OK", unknown.Heartbeat());

            string mac = AddDevices(client, "EGS-T", 1)[0];
            Assert.Equal("200OK", new Cpe(_app.Url, mac, WebApp.Admin, "").Heartbeat("&version=3.0.1"));
            DeviceEntity device = WaitFor(() => { var d = new DeviceProxy().GetDeviceByMac(mac); return d.Version == "3.0.1" ? d : null; });
            Assert.Equal("Acme", device.Vendor);
            Assert.Equal("127.0.0.1", device.Ip);
            Assert.Null(new DeviceProxy().GetDeviceByMac(unknown.Mac));
        }

        [Fact]
        public void ActionEventsOfACallMakeACallLog()
        {
            var client = _app.SignIn();
            string mac = AddDevices(client, "PHONE", 1)[0];
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            using (var phone = new HttpClient())
            {
                phone.GetAsync(_app.Url + "/en-US/Event/ActionEvent?type=INCOMING&mac=" + mac + "&call_id=c1&local_number=100&local_displayname=Door&remote_number=200&remote_displayname=Desk").Wait();
                phone.GetAsync(_app.Url + "/en-US/Event/ActionEvent?type=TERMINATE&mac=" + mac + "&call_id=c1&duration=12").Wait();
            }
            long total;
            CallLogEntity log = WaitFor(() => (new CallLogProxy(owner).GetCallLogsByMac(0, mac, null, null, out total) ?? new List<CallLogEntity>()).FirstOrDefault());
            Assert.Equal("200", log.RemoteNumber);
            Assert.Equal("12", log.Duration);
            Assert.Equal(CallType.INCOMING, log.Type);
        }

        [Fact]
        public void AnIpChangeEventMakesTheDeviceReportItsParameters()
        {
            var client = _app.SignIn();
            Cpe device = AcsTests.BootedDevice(_app.Url, out _, "0c18");

            using (var http = new HttpClient())
                http.GetAsync(_app.Url + "/en-US/Event/ActionEvent?type=IP_CHANGE&mac=" + device.Mac).Wait();
            Assert.StartsWith("GET http://127.0.0.1:", device.Receive("GET http"));   // the connection request
            device.Inform("4 VALUE CHANGE");
            Tuple<string, string> read = Cpe.Method(device.Post());
            Assert.Equal("GetParameterValues", read.Item1);
            device.EndSession(device.GetParameterValuesResponse(read.Item2, "InternetGatewayDevice.LANDevice.1.LANHostConfigManagement.IPInterface.1.IPInterfaceIPAddress", "127.0.0.1"));
            Assert.Equal("Done", (string)AcsTests.Status(client, read.Item2)["StatusCode"]);
        }

        [Fact]
        public void EveryMonitorIsStoppedAndStartedByItsClassName()
        {
            var client = _app.SignIn();
            Func<JArray> statuses = () => JArray.Parse((string)client.Post("/en-US/Home/GetSystemStatus")["Message"]);
            foreach (JToken monitor in statuses())
            {
                string name = (string)monitor["ClassName"];
                bool enabled = (bool)monitor["Enable"];
                Assert.Equal(200, (int)client.Post("/en-US/Home/ControlModule", "className", name)["StatusCode"]);
                if (name != "BelsaRix.AcsServer.Control.AcsProcessControlManager")   // the ACS sessions always run
                    Assert.Equal(!enabled, (bool)statuses().Single(m => (string)m["ClassName"] == name)["Enable"]);
                Assert.Equal(200, (int)client.Post("/en-US/Home/ControlModule", "className", name)["StatusCode"]);
                Assert.Equal(enabled, (bool)statuses().Single(m => (string)m["ClassName"] == name)["Enable"]);
            }
        }

        [Fact]
        public void ARuleDueNowRebootsItsDevicesAndAnExpiredOneDoesNot()
        {
            var client = _app.SignIn();
            string model = "RB" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Cpe due = new Cpe(_app.Url, AddDevices(client, model, 1)[0], WebApp.Admin, BelsaRix.Utils.Encrypt.MD5_16(WebApp.Admin));
            string condition = RuleTests.RebootModel(model);   // posted as is, and compared below
            Assert.Equal(200, (int)RuleTests.Set(client, "SetRule", condition, DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-1))["StatusCode"]);
            Thread.Sleep(6000);   // a pass of the rule server
            due.Inform("1 BOOT");
            due.EndSession();   // only its own parameter reads, no reboot

            Assert.Equal(200, (int)RuleTests.Set(client, "SetRule", condition, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(10))["StatusCode"]);
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            string ruleId = new RuleProxy(owner).GetAll().Where(r => r.Condition == condition).OrderBy(r => r.EndTime).Last().IdString;
            Assert.NotNull(WaitFor(() => new RuleLogProxy(owner).GetRuleLogByRuleId(ruleId), 90));   // the rule ran
            due.Inform("6 CONNECTION REQUEST");
            Assert.Equal("Reboot", Cpe.Method(due.Post()).Item1);
        }

        [Fact]
        public void ASilentDeviceRaisesAMailedAlertThatClearsWhenItComesBack()
        {
            var client = _app.SignIn();
            string types = JObject.Parse((string)client.Post("/en-US/Alert/GetAlertTypeList")["Message"])["NotifyList"].ToString();
            client.Http.PostAsync("/en-US/Alert/SetAlertTypeList", new StringContent(types)).Wait();   // the Alert page saves which alerts are mailed
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            string mac = "0c1a" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // a device last heard from 150 s ago, reported by the client as the web app learns of new devices
            new DeviceProxy().AddDevices(new List<DeviceEntity> { new DeviceEntity { OwnerId = owner, Mac = mac, Model = "EGS", LastTiem = BelsaRix.Utils.TimeUtil.CurrentTimeStamp - 150 } });
            Assert.True(new CmdController().CmdSend(CmdServer.PIPE_NAME, new List<Cmd> { new Cmd { ClassName = "RequestHandler", MethodName = "NewDeviceList", Params = new List<object> { mac } } }));

            AlertEntity alert = WaitFor(() => (new AlertProxy(owner).GetAlertsByMacs(new List<string> { mac }) ?? new List<AlertEntity>()).FirstOrDefault(), 75);
            Assert.Equal(WarnType.CONNECTION_LOST, alert.Type);
            Assert.False(alert.IsClear);
            Assert.NotNull(_app.Mail.WaitFor(mac, 15));

            var device = new Cpe(_app.Url, mac, WebApp.Admin, BelsaRix.Utils.Encrypt.MD5_16(WebApp.Admin));
            device.Inform("6 CONNECTION REQUEST");
            Assert.True(new AlertProxy(owner).GetAlertsByMacs(new List<string> { mac }).Single().IsClear);
        }
    }
}
