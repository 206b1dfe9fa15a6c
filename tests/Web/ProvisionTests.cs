using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using MiraLin.Entity.Account;
using MiraLin.Entity.Provision;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using Xunit;
using static Tests.Web.MaintenanceTests;
using static Tests.Web.DeviceTests;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Provisioning page: templates, per-device provisioning, parameter pages (ProvisionUiTmps) and the bootstrap file.</summary>
    [Collection("web")]
    public class ProvisionTests
    {
        private readonly WebApp _app;
        private readonly string _owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
        private static readonly string UiDir = Path.Combine(WebApp.Root, "RENVIRA_FILES", "ProvisionUiTmps");

        public ProvisionTests(WebApp app) { _app = app; }

        private static string Items(params string[] nameValues)
        {
            var items = new JArray();
            for (int i = 0; i < nameValues.Length; i += 2)
                items.Add(new JObject { ["ParameterName"] = nameValues[i], ["ParameterValue"] = nameValues[i + 1], ["ValueType"] = "string", ["Enabled"] = true });
            return items.ToString();
        }

        internal static string Param(string name, string label, string value)
        {
            return new JObject { ["Name"] = name, ["DisplayName"] = label, ["ViewType"] = "text", ["ValueType"] = "string", ["Value"] = value }.ToString();
        }

        private static void RemoveFiles(string model)
        {
            foreach (string file in Directory.GetFiles(UiDir, model + "*.xml").Concat(Directory.GetFiles(Path.Combine(UiDir, "Models"), model + "*.xml")))
                File.Delete(file);
        }

        [Fact]
        public void TemplatesAndDeviceProvisioningAreAddedChangedListedAndDeleted()
        {
            var client = _app.SignIn();
            string tag = Tag();
            string[] temps = new[] { "t1", "t2" }.Select(n => (string)Message(client.Post("/en-US/Provision/AddProvisionTemp", "tempName", n + tag, "model", "SIP-T", "parameterList", Items("A.Volume", "5")))["IdString"]).ToArray();
            Assert.Equal(500, (int)client.Post("/en-US/Provision/AddProvisionTemp", "tempName", "t1" + tag, "model", "SIP-T", "parameterList", Items("A.Volume", "5"))["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Provision/AddProvisionTemp", "tempName", "t3" + tag, "parameterList", "[]")["StatusCode"]);
            // listed newest first by CreateTime, to the second, so the two may come either way
            Assert.Equal(temps.OrderBy(t => t), Message(client.Post("/en-US/Provision/GetProvisionTemps")).Select(t => (string)t["IdString"]).Where(temps.Contains).OrderBy(t => t));

            string[] macs = { "0c13" + tag.Substring(0, 6) + "01", "0c13" + tag.Substring(0, 6) + "02", "0c13" + tag.Substring(0, 6) + "03" };
            string[] provs = macs.Select(m => (string)Message(client.Post("/en-US/Provision/AddProvision", "mac", m, "provTempId", temps[0], "parameterList", Items("B.Name", m)))["IdString"]).ToArray();
            client.Post("/en-US/Provision/AddProvision", "mac", macs[0], "provTempId", temps[0], "parameterList", Items("B.Name", "again"));
            Assert.Equal("again", new ProvisionProxy(_owner).GetProvisionByMac(macs[0]).ProvisionList.Single().ParameterValue);
            Assert.Equal(200, (int)client.Post("/en-US/Provision/UpdateProvision", "provId", provs[1], "mac", macs[1], "provTempId", temps[1], "parameterList", Items("B.Name", "x", "C.Ring", "2"))["StatusCode"]);
            Assert.Equal(2, new ProvisionProxy(_owner).GetProvisionById(provs[1]).ProvisionList.Count);
            Assert.Equal(400, (int)client.Post("/en-US/Provision/UpdateProvision", "provId", provs[1], "parameterList", "[]")["StatusCode"]);

            // changing a template marks its devices' provisioning to be sent again
            var proxy = new ProvisionProxy(_owner);
            ProvisionEntity sent = proxy.GetProvisionById(provs[2]);
            sent.IsDirty = true;
            proxy.UpdateProvision(sent);
            Assert.Equal(200, (int)client.Post("/en-US/Provision/UpdateProvisionTemp", "provTempId", temps[0], "parameterList", Items("A.Volume", "7"))["StatusCode"]);
            Assert.False(proxy.GetProvisionById(provs[2]).IsDirty);
            Assert.Equal("7", new ProvisionTempProxy(_owner).GetProvisionTemp(temps[0]).ProvisionList.Single().ParameterValue);

            var page = client.Post("/en-US/Provision/GetProvisionByPage", "start", "0", "parentId", temps[0]);
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.Equal(new[] { macs[1] }, client.Post("/en-US/Provision/GetProvisionByPage", "start", "0", "parentId", temps[1], "search", macs[1])["data"].Select(p => (string)p["Mac"]));
            Assert.Equal(3, Message(client.Post("/en-US/Provision/GetProvisionByMacs", "macs[]", string.Join(",", macs))).Count());

            client.Post("/en-US/Provision/DelProvision", "provId", provs[1]);
            Assert.Null(proxy.GetProvisionById(provs[1]));
            Assert.Equal(400, (int)client.Post("/en-US/Provision/DelProvisions")["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Provision/DelProvisions", "provIds[]", provs[2])["StatusCode"]);
            Assert.Null(proxy.GetProvisionById(provs[2]));
            client.Post("/en-US/Provision/DelProvisionTemp", "provTempId", temps[0]);
            Assert.Null(new ProvisionTempProxy(_owner).GetProvisionTemp(temps[0]));
            Assert.Null(proxy.GetProvisionById(provs[0]));
        }

        [Fact]
        public void ParameterPagesAreEditedDownloadedAndImported()
        {
            var client = _app.SignIn();
            string model = "UI" + Tag();
            try
            {
                foreach (string page in new[] { "Network", "Audio" })
                    Assert.Equal(200, (int)client.Post("/en-US/Provision/AddPage", "model", model, "type", "Common", "pageName", page, "unique", "true")["StatusCode"]);
                Assert.Equal(500, (int)client.Post("/en-US/Provision/AddPage", "model", model, "type", "Common")["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Provision/UpdatePage", "model", model, "type", "Common", "oldPageName", "Audio", "newPageName", "Sound", "unique", "false")["StatusCode"]);
                JToken pages = Message(client.Post("/en-US/Provision/GetPages", "model", model, "type", "Common", "start", "0"));
                Assert.Equal(new[] { "Network", "Sound" }, pages.Select(p => (string)p["DisplayName"]));
                Assert.False((bool)pages[1]["Unique"]);

                foreach (string name in new[] { "Ip", "Mask", "Gateway" })
                    Assert.Equal(name, (string)Message(client.Post("/en-US/Provision/AddParam", "model", model, "type", "Common", "pageName", "Network", "param", Param("Net." + name, name, "0")))["DisplayName"]);
                Assert.Equal(200, (int)client.Post("/en-US/Provision/UpdateParam", "model", model, "type", "Common", "pageName", "Network", "paramName", "Net.Ip", "param", Param("Net.Ip", "Address", "10.0.0.2"))["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Provision/RemoveParam", "model", model, "type", "Common", "pageName", "Network", "paramNames[]", "Net.Mask")["StatusCode"]);
                var listed = client.Post("/en-US/Provision/GetParamsByPage", "model", model, "type", "Common", "pageName", "Network", "start", "0");
                Assert.Equal(2, (int)listed["recordsTotal"]);
                Assert.Equal("10.0.0.2", (string)listed["data"].Single(p => (string)p["Name"] == "Net.Ip")["Value"]);
                Assert.Equal(200, (int)client.Post("/en-US/Provision/RemovePage", "model", model, "type", "Common", "pageName", "Sound")["StatusCode"]);

                // the downloaded file is imported into another model's pages
                string xml = client.Http.GetAsync("/en-US/Provision/DownLoadParams?model=" + model + "&type=Common").Result.Content.ReadAsStringAsync().Result;
                Assert.Contains("Net.Gateway", xml);
                Assert.DoesNotContain("Sound", xml);
                Assert.Equal(200, (int)JObject.Parse(Upload(client, "/en-US/Provision/ImportParams", "file", "params.xml", Encoding.UTF8.GetBytes(xml), "model", model, "type", "Private").Content.ReadAsStringAsync().Result)["StatusCode"]);
                Assert.Equal(new[] { "Net.Ip", "Net.Gateway" }, client.Post("/en-US/Provision/GetParamsByPage", "model", model, "type", "Private", "pageName", "Network", "start", "0")["data"].Select(p => (string)p["Name"]));
                Assert.Equal(500, (int)JObject.Parse(Upload(client, "/en-US/Provision/ImportParams", "file", "params.txt", new byte[] { 1 }, "model", model, "type", "Private").Content.ReadAsStringAsync().Result)["StatusCode"]);
                Assert.Equal(500, (int)client.Post("/en-US/Provision/GetPages", "model", "UI-none", "type", "Common", "start", "0")["StatusCode"]);
            }
            finally
            {
                RemoveFiles(model);
                RemoveFiles("UI-none");
            }
        }

        [Fact]
        public void PrivateProvisioningIsDownloadedFilledAndUploaded()
        {
            var client = _app.SignIn();
            string model = "PP" + Tag();
            try
            {
                client.Post("/en-US/Model/AddModel", "model", new JObject { ["Model"] = model, ["SipLine"] = 1 }.ToString());
                client.Post("/en-US/Provision/AddPage", "model", model, "type", "Private", "pageName", "Account");
                client.Post("/en-US/Provision/AddParam", "model", model, "type", "Private", "pageName", "Account", "param", Param("Sip.User", "SipUser", ""));
                client.Post("/en-US/Provision/AddParam", "model", model, "type", "Private", "pageName", "Account", "param", Param("Sip.Pass", "SipPass", ""));
                string temp = (string)Message(client.Post("/en-US/Provision/AddProvisionTemp", "tempName", model, "model", model, "parameterList", Items("A.Volume", "5")))["IdString"];

                byte[] template = client.Http.GetAsync("/en-US/Provision/GetPrivProvTemp?model=" + model).Result.Content.ReadAsByteArrayAsync().Result;
                var header = new HSSFWorkbook(new MemoryStream(template)).GetSheet(model + "_en-US").GetRow(0);
                Assert.Equal(new[] { "MAC", "SipUser", "SipPass" }, header.Cells.Select(c => c.StringCellValue));

                string mac = "0c14" + Tag().Substring(0, 6);
                byte[] filled = FillTemplate(template, new[] { mac + "01", "101", "p1" }, new[] { "bad-mac", "102", "p2" }, new[] { mac + "02", "103", "p3" });
                Assert.Equal(302, (int)Upload(client, "/en-US/Provision/PrivProvUpload", "file", "priv.xls", filled, "provTempId", temp).StatusCode);
                var proxy = new ProvisionProxy(_owner);
                ProvisionEntity first = proxy.GetProvisionByMac(mac + "01");
                Assert.Equal(temp, first.ProvisionTempId);
                Assert.Equal(new[] { "Sip.User=101", "Sip.Pass=p1" }, first.ProvisionList.Select(p => p.ParameterName + "=" + p.ParameterValue));
                Assert.Equal("103", proxy.GetProvisionByMac(mac + "02").ProvisionList.First().ParameterValue);
                Assert.Equal(2, proxy.GetProvisionsByParentId(temp).Count);
            }
            finally
            {
                RemoveFiles(model);
                foreach (string file in Directory.GetFiles(Path.Combine(WebApp.Root, "RENVIRA_FILES", "PrivProvTemp"), "priv-prov-" + _owner + "-*.xls"))
                    File.Delete(file);
            }
        }

        [Fact]
        public void DevicesAreToldTheAcsInTheBootstrapFileAndTheDefaultValues()
        {
            var client = _app.SignIn();
            string config = client.Http.GetAsync("/en-US/Provision/GetRegisterConfig").Result.Content.ReadAsStringAsync().Result;
            string[] lines = config.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            string Value(string key) => lines.Single(l => l.StartsWith(key)).Split(new[] { ':' }, 2)[1];
            Assert.Equal(WebApp.Admin, Value("ACS User"));
            Assert.Equal(BelsaRix.Utils.Encrypt.MD5_16(WebApp.Admin), Value("ACS Password"));
            Assert.Matches("^http://[^:/]+:[0-9]+/zh-CN/Acs/Index$", Value("ACS URL"));
            Assert.StartsWith(Value("ACS URL").Replace("Acs/Index", "Event/ActionEvent"), Value("Incoming Call"));
            Assert.DoesNotContain("%", config);

            string defaults = (string)client.Post("/en-US/Provision/GetDefaultTr069Values")["Message"];
            Assert.Contains(Value("ACS URL"), defaults);
            Assert.Contains(BelsaRix.Utils.Encrypt.MD5_16(WebApp.Admin), defaults);
        }
    }
}
