using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using BelsaRix.Ipc.Cmd;
using MiraLin.Entity.Account;
using MiraLin.Entity.Device;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The phonebook and record server components, driven from the Component page.</summary>
    [Collection("web")]
    public class ComponentTests
    {
        private readonly WebApp _app;

        public ComponentTests(WebApp app) { _app = app; }

        [Fact]
        public void PhonebookFromTheComponentPageIsServedToPhones()
        {
            var client = _app.SignIn();
            try
            {
                Assert.Equal(200, (int)client.Post("/en-US/Component/StartPhonebookServer")["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Component/GetPhonebookStatus")["StatusCode"]);
                client.Post("/en-US/Component/CountDirectories");   // the page makes the account

                string dir = "Staff" + Guid.NewGuid().ToString("N").Substring(0, 6);
                Assert.Equal(200, (int)client.Post("/en-US/Component/AddDirectory", "dirName", dir, "pId", "0")["StatusCode"]);
                Assert.Equal(500, (int)client.Post("/en-US/Component/AddDirectory", "dirName", dir, "pId", "0")["StatusCode"]);
                JToken directory = ((JArray)client.Post("/en-US/Component/GetUserDirectoriesByPage", "start", "0")["data"]).Single(d => (string)d["Prompt"] == dir);
                string dirId = (string)directory["Id"];

                int before = (int)Message(client.Post("/en-US/Component/CountContacts"));
                Assert.Equal(200, (int)client.Post("/en-US/Component/AddContacts", "contacts",
                    "[{\"Did\":" + dirId + ",\"Name\":\"Alice\",\"Telephone\":\"1001\"},{\"Did\":" + dirId + ",\"Name\":\"Bob\",\"Telephone\":\"1002\"}]")["StatusCode"]);
                JArray contacts = (JArray)client.Post("/en-US/Component/GetContactsByPage", "dirId", dirId, "start", "0")["data"];
                Assert.Equal(new[] { "Alice", "Bob" }, contacts.Select(c => (string)c["Name"]).OrderBy(n => n));
                string bob = (string)contacts.Single(c => (string)c["Name"] == "Bob")["Id"];
                string png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";
                Assert.Equal(200, (int)client.Post("/en-US/Component/SetImage", "contactId", bob, "image", png, "type", "0")["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Component/UpdateContacts", "contacts",
                    "[{\"Id\":" + bob + ",\"Did\":" + dirId + ",\"Name\":\"Robert\",\"Telephone\":\"1002\"}]")["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Component/RemoveContacts", "ids[]", (string)contacts.Single(c => (string)c["Name"] == "Alice")["Id"])["StatusCode"]);
                Assert.Equal(before + 1, (int)Message(client.Post("/en-US/Component/CountContacts")));

                // an IP phone asks the directory with the account's credentials
                int port = (int)Message(client.Post("/en-US/Component/GetPhonebookServerConfig"))["Port"];
                string adminId = new AccountProxy().GetAccount(WebApp.Admin).IdString;
                using (var phone = new HttpClient())
                {
                    Assert.Equal(HttpStatusCode.Unauthorized, phone.GetAsync("http://127.0.0.1:" + port + "/").Result.StatusCode);
                    phone.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(WebApp.Admin + ":" + BelsaRix.Utils.Encrypt.MD5_16(adminId))));
                    Assert.Contains(dir, phone.GetStringAsync("http://127.0.0.1:" + port + "/").Result);
                    string found = phone.GetStringAsync("http://127.0.0.1:" + port + "/search?q=Rob").Result;
                    Assert.Contains("Robert", found);
                    Assert.Contains("1002", found);
                }
            }
            finally
            {
                Assert.Equal(200, (int)client.Post("/en-US/Component/StopPhonebookServer")["StatusCode"]);
            }
            Assert.Equal(500, (int)client.Post("/en-US/Component/GetPhonebookStatus")["StatusCode"]);
        }

        [Fact]
        public void PhonebookRefusesAnUnknownAccount()
        {
            var client = _app.SignIn();
            try
            {
                client.Post("/en-US/Component/StartPhonebookServer");
                var cmd = new Cmd { ClassName = "SylaraIPPhoneDirectoryHandler", MethodName = "AddDirectory", Params = new List<object> { "nobody" + Guid.NewGuid().ToString("N"), "x", 0 } };
                var controller = new CmdController();
                Assert.True(controller.CmdSend("RENVIRA_PhonebookServer", new List<Cmd> { cmd }));
                Assert.Equal("False", controller.ResponseData);
            }
            finally
            {
                client.Post("/en-US/Component/StopPhonebookServer");
            }
        }

        [Fact]
        public void RecordingsAreListedCountedDownloadedAndDeleted()
        {
            var client = _app.SignIn();
            string mac = AddDevices(client, "PHONE", 1)[0];
            string folder = Path.Combine(WebApp.Root, "ExtKits", "RecordServer", "Records", mac);
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "20261201101010_IN_100_200.wav"), new byte[] { 1, 2, 3 });
            try
            {
                Assert.Equal(200, (int)client.Post("/en-US/Component/StartRecordServer")["StatusCode"]);
                JToken audio = ((JArray)client.Post("/en-US/Component/GetAudioFiles", "start", "0")["data"]).Single(a => ((string)a["Path"]).Contains(mac));
                Assert.True((int)Message(client.Post("/en-US/Component/CountAudioInfos"))["AudioCount"] >= 1);
                Assert.Equal(new byte[] { 1, 2, 3 }, client.Http.GetAsync("/en-US/Component/DownloadAudio?path=" + Uri.EscapeDataString((string)audio["Path"])).Result.Content.ReadAsByteArrayAsync().Result);
                Assert.Equal(200, (int)client.Post("/en-US/Component/DeleteAudios", "audioIds[]", (string)audio["Id"])["StatusCode"]);
                Assert.False(File.Exists(Path.Combine(folder, "20261201101010_IN_100_200.wav")));
            }
            finally
            {
                client.Post("/en-US/Component/StopRecordServer");
                Directory.Delete(folder, true);
            }
        }
    }
}
