using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using MiraLin.Entity.Account;
using MiraLin.Entity.Device;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;
using static Tests.Web.MaintenanceTests;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Devices page: the inventory, its imports held to the account's device limit, and devices at addresses.</summary>
    [Collection("web")]
    public class DeviceTests
    {
        private readonly WebApp _app;

        public DeviceTests(WebApp app) { _app = app; }

        /// <summary>Fills the rows into the sheet of a downloaded .xls template (row 0 is its header).</summary>
        internal static byte[] FillTemplate(byte[] template, params string[][] rows)
        {
            var book = new HSSFWorkbook(new MemoryStream(template));
            ISheet sheet = book.GetSheetAt(0);
            for (int r = 0; r < rows.Length; r++)
            {
                IRow row = sheet.CreateRow(r + 1);
                for (int c = 0; c < rows[r].Length; c++)
                    row.CreateCell(c).SetCellValue(rows[r][c]);
            }
            var stream = new MemoryStream();
            book.Write(stream);
            return stream.ToArray();
        }

        /// <summary>Configures the test's door unit or phone model (kept under ProvisionUiTmps/Models between runs).</summary>
        internal static string AddModel(WebApp.Client client, bool door)
        {
            string name = door ? "EGS-Door" : "SIP-Phone";
            Assert.Equal(200, (int)client.Post("/en-US/Model/AddModel", "model", new JObject { ["Model"] = name, ["Description"] = "test", ["SipLine"] = 1, ["SupportDoorOpen"] = door }.ToString())["StatusCode"]);
            return name;
        }

        [Fact]
        public void DevicesAreAddedPagedAndFound()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            string door = AddModel(client, true), unknown = "X-Unconfigured";
            string[] egs = AddDevices(client, door, 2), others = AddDevices(client, unknown, 1);
            Assert.Equal(500, (int)client.Post("/en-US/Cpe/AddDevices", "model", "", "macs[]", "0c1100000001")["StatusCode"]);

            var page = client.Post("/en-US/Cpe/GetDeviceByPage", "start", "0");
            Assert.Equal(new DeviceProxy().CountDevices(owner), (long)page["recordsTotal"]);
            var found = client.Post("/en-US/Cpe/GetDeviceByPage", "start", "0", "search", egs[0].Substring(0, 10));
            Assert.Equal(egs.OrderBy(m => m), found["data"].Select(d => (string)d["Mac"]).OrderBy(m => m));
            Assert.Equal(2, (int)found["recordsTotal"]);

            Assert.Equal(egs.Concat(others).OrderBy(m => m), client.Post("/en-US/Cpe/GetDevicesByMacs", "macs[]", string.Join(",", egs.Concat(others)))["data"].Select(d => (string)d["Mac"]).OrderBy(m => m));
            Assert.Equal(new[] { others[0] }, Message(client.Post("/en-US/Cpe/GetDevices", "macs[]", others[0] + ",0c11ffffffff")).Select(d => (string)d["Mac"]));
            JObject egsTable = JObject.Parse((string)client.Post("/en-US/Cpe/GetEgsDevices", "start", "0")["Message"]);
            Assert.Superset(new System.Collections.Generic.HashSet<string>(egs), new System.Collections.Generic.HashSet<string>(egsTable["data"].Select(d => (string)d["Mac"])));
            Assert.DoesNotContain(others[0], egsTable["data"].Select(d => (string)d["Mac"]));
            Assert.Contains(unknown, Message(client.Post("/en-US/Cpe/GetUnconfigedModels")).Select(m => (string)m));
            Assert.DoesNotContain(door, Message(client.Post("/en-US/Cpe/GetUnconfigedModels")).Select(m => (string)m));

            var lonely = client.Post("/en-US/Cpe/GetLonelyDevices", "start", "0", "deviceType", "EGS", "search", egs[0].Substring(0, 10));
            Assert.Equal(egs.OrderBy(m => m), lonely["data"].Select(d => (string)d["Mac"]).OrderBy(m => m));

            client.Post("/en-US/Cpe/ModifyDevice", "id", new DeviceProxy().GetDeviceByMac(egs[0]).IdString, "name", "Alias", "value", "lobby");
            Assert.Equal("lobby", new DeviceProxy().GetDeviceByMac(egs[0]).Alias);
            JToken record = Message(client.Post("/en-US/Cpe/GetDeviceRecordByDate", "skip", "0", "mac", egs[0]));
            Assert.NotEmpty(record["Operations"]);
            Assert.Equal(500, (int)client.Post("/en-US/Cpe/GetDeviceRecordByDate", "skip", "0", "mac", "")["StatusCode"]);
        }

        [Fact]
        public void AddsAndImportsAreHeldToTheDeviceLimit()
        {
            var client = _app.SignIn();
            var accounts = new AccountProxy();
            AccountEntity admin = accounts.GetAccount(WebApp.Admin);
            byte[] template = client.Http.GetAsync("/en-US/Cpe/DownloadDeviceTemp").Result.Content.ReadAsByteArrayAsync().Result;
            Assert.Equal("MAC", new HSSFWorkbook(new MemoryStream(template)).GetSheetAt(0).GetRow(0).GetCell(1).StringCellValue);
            string tag = Tag().Substring(0, 6);
            string[] macs = Enumerable.Range(0, 4).Select(i => "0c12" + tag + i.ToString("x2")).ToArray();
            try
            {
                admin.EnabledMaxDeviceNumber = true;
                admin.MaxDeviceNumber = (int)new DeviceProxy().CountDevices(admin.IdString) + 2;
                accounts.UpdateAccount(admin);

                var over = client.Post("/en-US/Cpe/AddDevices", "model", "SIP-T", "macs[]", string.Join(",", macs.Take(3)));
                Assert.Equal(500, (int)over["StatusCode"]);
                Assert.EndsWith(" 2", (string)over["Message"]);
                byte[] three = FillTemplate(template, macs.Take(3).Select(m => new[] { "SIP-T", m }).ToArray());
                Assert.EndsWith(" 2", (string)JObject.Parse(Upload(client, "/en-US/Cpe/ImportDevices", "file", "Device.xls", three).Content.ReadAsStringAsync().Result)["Message"]);
                Assert.All(macs, m => Assert.Null(new DeviceProxy().GetDeviceByMac(m)));

                // a bad row is left out and named; the good rows fit the limit
                byte[] withBadRow = FillTemplate(template, new[] { "SIP-T", macs[0] }, new[] { "SIP-T", "not-a-mac" }, new[] { "EGS-T", macs[1] });
                var imported = JObject.Parse(Upload(client, "/en-US/Cpe/ImportDevices", "file", "Device.xls", withBadRow).Content.ReadAsStringAsync().Result);
                Assert.Equal(200, (int)imported["StatusCode"]);
                Assert.Equal("EGS-T", new DeviceProxy().GetDeviceByMac(macs[1]).Model);
                Assert.Equal(admin.IdString, new DeviceProxy().GetDeviceByMac(macs[0]).OwnerId);
                Assert.Equal(500, (int)client.Post("/en-US/Cpe/AddDevices", "model", "SIP-T", "macs[]", macs[2])["StatusCode"]);
                Assert.Equal(500, (int)JObject.Parse(Upload(client, "/en-US/Cpe/ImportDevices", "file", "Device.txt", template).Content.ReadAsStringAsync().Result)["StatusCode"]);
            }
            finally
            {
                admin = accounts.GetAccount(WebApp.Admin);
                admin.EnabledMaxDeviceNumber = false;
                accounts.UpdateAccount(admin);
            }
        }

        [Fact]
        public void DevicesArePutAtAddressesCheckedAndRemoved()
        {
            var client = _app.SignIn();
            var home = AddAddress(client);
            var other = AddAddress(client);
            string door = AddModel(client, true);
            string[] egs = AddDevices(client, door, 3);
            string at = string.Join(",", home.Item2);
            Assert.Equal(200, (int)client.Post("/en-US/Cpe/AddDevices2Address", "type", "EGS", "locationIds[]", at, "macs[]", egs[0] + "," + egs[1])["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Cpe/AddDevices2Address", "type", "EGS", "locationIds[]", at)["StatusCode"]);
            Assert.True(new DeviceProxy().GetDeviceByMac(egs[0]).Binded);
            Assert.Equal(new[] { egs[2] }, client.Post("/en-US/Cpe/GetLonelyDevices", "start", "0", "deviceType", "EGS", "search", egs[0].Substring(0, 10))["data"].Select(d => (string)d["Mac"]));

            // devices at one address are in use for another
            var check = client.Post("/en-US/Cpe/CheckDevicesUsed", "locationIds[]", string.Join(",", other.Item2), "egsMacs[]", egs[0] + "," + egs[2]);
            Assert.Equal(500, (int)check["StatusCode"]);
            Assert.Equal(new[] { egs[0] }, Message(check).Select(m => (string)m));
            Assert.Equal(200, (int)client.Post("/en-US/Cpe/CheckDevicesUsed", "locationIds[]", at, "egsMacs[]", egs[0])["StatusCode"]);

            string id = new DeviceProxy().GetDeviceByMac(egs[0]).IdString;
            Assert.Equal(200, (int)client.Post("/en-US/Cpe/DeleteDevicesFromAddress", "cpeIds[]", id)["StatusCode"]);
            Assert.False(new DeviceProxy().GetDeviceByMac(egs[0]).Binded);
            Assert.Equal(new[] { egs[1] }, new DOAProxy().GetDOAByLocationIds(new AccountProxy().GetAccount(WebApp.Admin).IdString, new System.Collections.Generic.LinkedList<string>(home.Item2)).EgsMacList);
        }

        [Fact]
        public void AnAgentPagesOnlyTheDevicesOfItsAddresses()
        {
            var client = _app.SignIn();
            string tag = Tag();
            var granted = AddAddress(client);
            var hidden = AddAddress(client);
            string[] mine = AddDevices(client, "EGS-T", 2), theirs = AddDevices(client, "EGS-T", 1);
            client.Post("/en-US/Cpe/AddDevices2Address", "type", "EGS", "locationIds[]", string.Join(",", granted.Item2), "macs[]", string.Join(",", mine));
            client.Post("/en-US/Cpe/AddDevices2Address", "type", "EGS", "locationIds[]", string.Join(",", hidden.Item2), "macs[]", theirs[0]);

            var agent = SignInAgent(_app, client, "agd" + tag, granted.Item1);
            var page = agent.Post("/en-US/Cpe/GetDeviceByPage", "start", "0", "order", "Mac", "orderType", "desc");
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.Equal(mine.OrderByDescending(m => m, StringComparer.Ordinal), page["data"].Select(d => (string)d["Mac"]));
            Assert.Equal(new[] { mine[1] }, agent.Post("/en-US/Cpe/GetDeviceByPage", "start", "0", "search", mine[1])["data"].Select(d => (string)d["Mac"]));
        }
    }
}
