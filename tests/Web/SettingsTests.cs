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
using static Tests.Web.LocationTests;
using static Tests.Web.MaintenanceTests;

namespace Tests.Web
{
    /// <summary>Home dashboard and system settings, as the Home pages use them.</summary>
    [Collection("web")]
    public class SettingsTests
    {
        private readonly WebApp _app;

        public SettingsTests(WebApp app) { _app = app; }

        [Fact]
        public void DashboardCountsTheAccountsDevices()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            int before = (int)Message(client.Post("/en-US/Home/GetSystemInfo"))["DeviceCount"];
            new DeviceProxy().AddDevices(Enumerable.Range(0, 3).Select(i => new DeviceEntity { OwnerId = owner, Mac = "0c12aa00000" + i, Model = "EGS" }).ToList());

            Assert.Equal(before + 3, (int)Message(client.Post("/en-US/Home/GetSystemInfo"))["DeviceCount"]);
            JArray rows = (JArray)client.Post("/en-US/Home/GetStatisticData", "start", "0")["data"];
            Assert.Equal(before + 3, (int)rows.Single(r => (string)r["UserName"] == WebApp.Admin && (string)r["TableName"] == "Device")["Count"]);
            Assert.Equal(200, (int)_app.SignIn().Http.GetAsync("/en-US/Home/Index").Result.StatusCode);
        }

        [Fact]
        public void SystemConfigIsReadAndChanged()
        {
            var client = _app.SignIn();
            JToken config = Message(client.Post("/en-US/Home/GetSystemConfig"));
            try
            {
                Assert.Equal(200, (int)client.Post("/en-US/Home/ModifySystemConfig", "WebSiteName", "RENVIRA", "Domain", "renvira.test",
                    "ServerIp", "127.0.0.1", "ServerPort", "18080", "LType", "1", "DebugEnable", "false")["StatusCode"]);
                JToken changed = Message(client.Post("/en-US/Home/GetSystemConfig"));
                Assert.Equal("renvira.test", (string)changed["Domain"]);
                Assert.False((bool)changed["DebugEnable"]);
                Assert.Equal(500, (int)client.Post("/en-US/Home/ModifySystemConfig", "WebSiteName", "", "Domain", "x",
                    "ServerIp", "127.0.0.1", "ServerPort", "18080", "LType", "1", "DebugEnable", "false")["StatusCode"]);
            }
            finally
            {
                client.Post("/en-US/Home/ModifySystemConfig", "WebSiteName", (string)config["WebSiteName"], "Domain", (string)config["Domain"],
                    "ServerIp", (string)config["ServerIp"], "ServerPort", (string)config["ServerPort"], "LType", ((int)config["LType"]).ToString(), "DebugEnable", "true");
            }
        }

        [Fact]
        public void AdministratorEmailsKeepOnlyValidDistinctAddresses()
        {
            var client = _app.SignIn();
            var body = new StringContent("{\"AdminEmailList\":[{\"Email\":\"ops@example.com\"},{\"Email\":\"ops@example.com\"},{\"Email\":\"not-an-address\"}]}");
            Assert.Equal(200, (int)JObject.Parse(client.Http.PostAsync("/en-US/Home/UpdateAdministratorEmail", body).Result.Content.ReadAsStringAsync().Result)["StatusCode"]);
            Assert.Equal(new[] { "ops@example.com" }, Message(client.Post("/en-US/Home/GetAdministratorEmail")).Select(e => (string)e["Email"]));
        }

        [Fact]
        public void ViewOptionsAreStoredPerAccount()
        {
            var client = _app.SignIn();
            JArray features = (JArray)Message(client.Post("/en-US/Home/GetViewCustomOptions"));
            Assert.NotEmpty(features);
            JArray mine = new JArray(features.First());
            Assert.Equal(200, (int)client.Post("/en-US/Home/SetViewCustomOptions", "viewCustomOpts", mine.ToString())["StatusCode"]);
            JArray stored = (JArray)Message(client.Post("/en-US/Home/GetViewCustomOptions"));
            Assert.Equal((string)features.First()["Action"], (string)stored.First()["Action"]);
            Assert.Equal(features.Count, stored.Count);   // the defaults fill in what the list lacks
        }

        [Fact]
        public void LanguageDocumentIsDownloadedAndImported()
        {
            var client = _app.SignIn();
            string file = Path.Combine(WebApp.Root, "Resources", "lang.xls");
            byte[] doc = client.Http.GetAsync("/en-US/Home/DownloadTransDoc").Result.Content.ReadAsByteArrayAsync().Result;
            Assert.Equal(File.ReadAllBytes(file), doc);

            // the English text of DV_MSG_DONE_OP changed
            var book = new HSSFWorkbook(new MemoryStream(doc));
            ISheet sheet = book.GetSheet("language");
            int english = sheet.GetRow(0).Cells.First(c => c.ToString() == "en-US").ColumnIndex;
            Enumerable.Range(1, sheet.LastRowNum).Select(sheet.GetRow).First(r => r?.GetCell(0)?.ToString() == "DV_MSG_DONE_OP").GetCell(english).SetCellValue("Done, as imported");
            var written = new MemoryStream();
            book.Write(written);
            byte[] changed = written.ToArray();
            Func<string> doneText = () => (string)client.Post("/en-US/Fdmp/DeleteFdmps", "fdmpIds[]", "000000000000000000000000")["Message"];
            Assert.Equal("Operation completed", doneText());
            try
            {
                Upload(client, "/en-US/Home/ImportTransDoc", "uploadFile", "other.xls", changed);
                Assert.Equal(doc, File.ReadAllBytes(file));
                Upload(client, "/en-US/Home/ImportTransDoc", "uploadFile", "lang.xls", changed);
                Assert.Equal(changed, File.ReadAllBytes(file));
                Until(() => doneText() == "Done, as imported");
            }
            finally
            {
                File.WriteAllBytes(file, doc);
            }
            Until(() => doneText() == "Operation completed");
        }
    

        [Fact]
        public void TheMailSettingsNameTheServerAndSenderOfTheMails()
        {
            var client = _app.SignIn();
            string tag = System.Guid.NewGuid().ToString("N").Substring(0, 6);
            string config = "{\"Host\":\"127.0.0.1\",\"Port\":2525,\"DeliveryMethod\":0,\"FromAddress\":\"ops" + tag + "@example.com\"}";
            Assert.Equal(200, (int)client.Post("/en-US/Setting/AddMailConfig", "mailConfig", config)["StatusCode"]);
            try
            {
                var clerk = _app.SignIn(SecondServerTests.AddAccount(client, "mail"), "secret7");
                Assert.Equal(500, (int)clerk.Post("/en-US/Setting/GetMailConfig")["StatusCode"]);
                Assert.Equal(500, (int)clerk.Post("/en-US/Setting/DeleteMailConfig")["StatusCode"]);
                client = _app.SignIn();
                client.Post("/en-US/Account/ForgetPassword", "Email", WebApp.AdminEmail);
                Assert.NotNull(_app.Mail.WaitFor("ops" + tag + "@example.com"));

                Assert.Equal(200, (int)client.Post("/en-US/Setting/UpdateMailConfig", "mailConfig", config.Replace("ops" + tag, "desk" + tag))["StatusCode"]);
                Assert.Equal("desk" + tag + "@example.com", (string)Message(client.Post("/en-US/Setting/GetMailConfig"))["FromAddress"]);
                client.Post("/en-US/Account/ForgetPassword", "Email", WebApp.AdminEmail);
                Assert.NotNull(_app.Mail.WaitFor("desk" + tag + "@example.com"));
            }
            finally
            {
                Assert.Equal(200, (int)client.Post("/en-US/Setting/DeleteMailConfig")["StatusCode"]);
            }
            Assert.Equal(500, (int)client.Post("/en-US/Setting/GetMailConfig")["StatusCode"]);
        }
    }
}
