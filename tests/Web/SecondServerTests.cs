using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.MaintenanceTests;

namespace Tests.Web
{
    /// <summary>
    /// Another server: a copy of the site started as host/start starts it, on 127.0.0.1:8081 (the
    /// release server Web.config names) with its own store (in its App_Data), IIS state, temp folder and an
    /// administrator like the first one's. Its clock is in a time zone where it is deep night now.
    /// Its background servers find their ports taken by the first server's and stay stopped.
    /// </summary>
    public class SecondServer : IDisposable
    {
        public readonly string Url = "http://127.0.0.1:8081";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "renvira-second-" + Guid.NewGuid().ToString("N"));
        public readonly WebApp.Client Client;

        public SecondServer()
        {
            Directory.CreateDirectory(Root);
            using (Process p = Process.Start(new ProcessStartInfo("cp", "-r \"" + WebApp.Root + "\" \"" + Site("") + "\"") { UseShellExecute = false }))
                p.WaitForExit();
            if (Directory.Exists(Site("App_Data/data")))
                Directory.Delete(Site("App_Data/data"), true);   // its own store: host/start keeps it there
            Host("start");
            Client = new WebApp.Client(Url);
            Assert.Equal(200, (int)Client.Post("/en-US/Account/RegisterAdministrator", "UserName", WebApp.Admin, "PassWord", WebApp.AdminPassword, "Email", WebApp.AdminEmail)["StatusCode"]);
            Assert.True(SignIn());
        }

        /// <summary>
        /// Signs the client in (again: a transfer signs in as the same user and ends its session);
        /// false while the server is being upgraded from a package.
        /// </summary>
        public bool SignIn()
        {
            return Client.Send("/en-US/Account/RenviraLogin", "UserName", WebApp.Admin, "PassWord", WebApp.AdminPassword, "loginType", "force").StatusCode == HttpStatusCode.OK;
        }

        public string Site(string path) { return Path.Combine(Root, "site", path); }

        private void Host(string command)
        {
            var start = new ProcessStartInfo(Site("host/" + command)) { UseShellExecute = false };
            int night = (2 - DateTime.UtcNow.Hour + 24) % 24;   // local 2 o'clock: UTC+night
            if (night > 14) night -= 24;
            foreach (string env in new[] { "RENVIRA_RUN", "TMPDIR", "IIS_STANDIN_ROOT" })
                Directory.CreateDirectory(start.EnvironmentVariables[env] = Path.Combine(Root, env.ToLower()));
            start.EnvironmentVariables.Remove("MONGO_STANDIN_ROOT");
            start.EnvironmentVariables["WEB_PORT"] = "8081";
            start.EnvironmentVariables["FASTCGI_PORT"] = "9001";
            start.EnvironmentVariables["TZ"] = "Etc/GMT" + (night > 0 ? "-" : "+") + Math.Abs(night);
            using (Process p = Process.Start(start))
                p.WaitForExit();
        }

        public void Dispose()
        {
            Host("stop");
            // what its recovery started (services, components)
            foreach (string dir in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
                try
                {
                    if (File.ReadAllText(dir + "/cmdline").Contains(Root))
                        Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                }
                catch (Exception) { }
            Directory.Delete(Root, true);
        }
    }

    /// <summary>Jobs between this server and another: system transfer, version check and upgrade, and the other's night SSL renewal.</summary>
    [Collection("web")]
    public class SecondServerTests : IClassFixture<SecondServer>
    {
        private readonly WebApp _app;
        private readonly SecondServer _other;

        public SecondServerTests(WebApp app, SecondServer other) { _app = app; _other = other; }

        private static string Site(string path) { return Path.Combine(WebApp.Root, path); }

        private static JObject Status(WebApp.Client client, string key)
        {
            return JObject.Parse(client.Http.GetAsync("/en-US/SystemTransfer/GetProceedStatus?Key=" + key).Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>The services and components a recovery starts on this server, stopped again (and the services uninstalled).</summary>
        private static void StopRecovered(WebApp.Client client)
        {
            foreach (string page in new[] { "Home/StopOverdueTransferService", "Home/StopDeviceOrientateService" })
                client.Http.GetAsync("/en-US/" + page).Wait();
            client.Post("/en-US/Component/StopPhonebookServer");
            client.Post("/en-US/Component/StopRecordServer");
            foreach (string installed in Directory.GetFiles(Site("ExtKits"), "*.service", SearchOption.AllDirectories))
                File.Delete(installed);
        }

        /// <summary>The other server's pages answer again once its upgrade from a package is over.</summary>
        private void WaitUntilUpgraded()
        {
            Thread.Sleep(1000);
            Until(() => _other.SignIn(), 90);
        }

        /// <summary>Adds an ordinary account (password "secret7") on the server the client is signed in to.</summary>
        internal static string AddAccount(WebApp.Client client, string prefix)
        {
            string name = prefix + Guid.NewGuid().ToString("N").Substring(0, 6);
            client.Post("/en-US/AccMgmt/AddSubAccount", "account", new JObject { ["Username"] = name, ["Password"] = "secret7", ["Email"] = name + "@example.com", ["Priority"] = 8 }.ToString(), "roleId", "none");
            return name;
        }

        private static bool SignsIn(string url, string name)
        {
            return (int)new WebApp.Client(url).Post("/en-US/Account/RenviraLogin", "UserName", name, "PassWord", "secret7", "loginType", "force")["StatusCode"] == 200;
        }

        [Fact]
        public void TheSystemIsTransferredToTheOtherServerAndItsDataBackedUp()
        {
            var client = _app.SignIn();
            string marker = Site("RENVIRA_FILES/transferred.txt");
            File.WriteAllText(marker, "from the first server");
            File.WriteAllText(_other.Site("RENVIRA_FILES/kept.txt"), "the other's own");
            string mine = AddAccount(client, "from"), theirs = AddAccount(_other.Client, "own");
            string mac = LocationTests.AddDevices(client, "SIP-T", 1)[0];
            try
            {
                string key = (string)JObject.Parse((string)client.Post("/en-US/SystemTransfer/TransferServer", "url", _other.Url, "username", WebApp.Admin, "password", WebApp.AdminPassword)["Message"])["Key"];
                // while it runs, the pages lead to the Upgrading page, which shows the progress
                client.Http.DefaultRequestHeaders.Remove("X-Requested-With");
                bool upgrading = false;
                Until(() => (upgrading |= client.Http.GetAsync("/en-US/Home/Index").Result.Headers.Location?.ToString().EndsWith("/SystemTransfer/Upgrading") == true)
                    && (string)Status(client, key)["StatusCode"] == "Transfer_Done", 90);
                Assert.Equal(HttpStatusCode.OK, client.Http.GetAsync("/en-US/Home/Index").Result.StatusCode);

                // the other server replaces its data with the package and keeps its own as a backup
                WaitUntilUpgraded();
                string backup = _other.Site("Backup/" + key);
                Assert.True(File.Exists(_other.Site("RENVIRA_FILES/transferred.txt")));
                Assert.True(File.Exists(backup + "/SystemConfig.xml") && File.Exists(backup + "/RENVIRA_FILES/kept.txt"));
                Assert.Contains(key, (string)_other.Client.Post("/en-US/SystemTransfer/GetBackupsByPage", "page", "0")["Message"]);
                // with its database: this server's accounts sign in there and see this server's devices
                Assert.True(SignsIn(_other.Url, mine));
                Assert.False(SignsIn(_other.Url, theirs));
                Assert.Contains(mac, _other.Client.PostText("/en-US/Cpe/GetDeviceByPage", "start", "0", "search", mac));

                // a backup's configuration comes back over the transferred one
                File.AppendAllText(backup + "/UrlRedirectConfig.xml", "<!--backup-->");
                Assert.Equal(200, (int)_other.Client.Post("/en-US/SystemTransfer/RecoverFromBackup", "srcSrvMark", key)["StatusCode"]);
                Assert.Contains("<!--backup-->", File.ReadAllText(_other.Site("UrlRedirectConfig.xml")));
                Assert.True(SignsIn(_other.Url, theirs));
                Assert.False(SignsIn(_other.Url, mine));
            }
            finally
            {
                File.Delete(marker);
                StopRecovered(client);
            }
        }

        [Fact]
        public void AnOfflinePackageIsDownloadedAndRestoredOnTheOtherServer()
        {
            var client = _app.SignIn();
            string mine = AddAccount(client, "off");
            string zip = null;
            try
            {
                string key = (string)JObject.Parse((string)client.Post("/en-US/SystemTransfer/TransferServerOffline")["Message"])["Key"];
                Until(() => (string)Status(client, key)["StatusCode"] == "Transfer_Data_Downloading", 90);
                string name = (string)Status(client, key)["DataNameList"][0];
                zip = Site(name);
                Assert.Contains("GetServerDataInZip?" + name, client.Http.GetStringAsync("/en-US/SystemTransfer/Upgrading?key=" + key).Result);
                byte[] data = client.Http.GetByteArrayAsync("/en-US/SystemTransfer/GetServerDataInZip?" + name).Result;
                Assert.Equal("PK", Encoding.ASCII.GetString(data, 0, 2));
                Assert.Null(client.Http.GetAsync("/en-US/SystemTransfer/GetServerDataInZip?../Web.config").Result.Content.Headers.ContentDisposition);

                // sent in ten parts, each headed "index_total" as SplitFile heads them
                string[] backups = Directory.Exists(_other.Site("Backup")) ? Directory.GetDirectories(_other.Site("Backup")) : new string[0];
                int size = data.Length / 10 + 1;
                for (int i = 1; i <= 10; i++)
                {
                    byte[] part = new byte[8].Concat(data.Skip((i - 1) * size).Take(size)).ToArray();
                    Encoding.UTF8.GetBytes(i + "_10").CopyTo(part, 0);
                    Assert.Equal(200, (int)JObject.Parse(Upload(_other.Client, "/en-US/SystemTransfer/ReceiveTransferData", "file", "offline-data.zip_part_" + i + "_10", part, "type", "offline")
                        .Content.ReadAsStringAsync().Result)["StatusCode"]);
                }
                Assert.Equal(200, (int)_other.Client.Post("/en-US/SystemTransfer/RecoverSystem", "type", "offline")["StatusCode"]);
                Until(() => Directory.Exists(_other.Site("Backup")) && Directory.GetDirectories(_other.Site("Backup")).Except(backups).Any(d => File.Exists(d + "/SystemConfig.xml")), 90);
                WaitUntilUpgraded();
                Assert.True(SignsIn(_other.Url, mine));
            }
            finally
            {
                if (zip != null) File.Delete(zip);
                StopRecovered(client);
            }
        }

        [Fact]
        public void OnlyTheSuperAdministratorTransfersTheSystem()
        {
            var client = _app.SignIn();
            string name = AddAccount(client, "tr");
            var sub = _app.SignIn(name, "secret7");
            JObject refused = sub.Post("/en-US/SystemTransfer/TransferServer", "url", _other.Url, "username", WebApp.Admin, "password", WebApp.AdminPassword);
            Assert.Equal(500, (int)refused["StatusCode"]);
            Assert.NotEmpty((string)refused["Message"]);
            Assert.Equal(500, (int)sub.Post("/en-US/SystemTransfer/TransferServerOffline")["StatusCode"]);
            Assert.Equal(500, (int)JObject.Parse(Upload(sub, "/en-US/SystemTransfer/ReceiveTransferData", "file", "x.zip", new byte[] { 1 }).Content.ReadAsStringAsync().Result)["StatusCode"]);
            _app.SignIn();
        }

        [Fact]
        public void AVersionFromTheReleaseServerUpgradesThisSystem()
        {
            var client = _app.SignIn();
            // the release server's packages are downloaded from its own address
            Assert.Equal(200, (int)_other.Client.Post("/en-US/Home/ModifySystemConfig", "WebSiteName", "RENVIRA", "Domain", "127.0.0.1", "ServerIp", "127.0.0.1",
                "ServerPort", "8081", "LType", "2", "DebugEnable", "false")["StatusCode"]);
            JObject noNotes = JObject.Parse(Upload(_other.Client, "/en-US/Upgrade/UploadVersionPatch", "file", "nonotes.zip", Zip("pkg/site/version", "7.0.0.1"))
                .Content.ReadAsStringAsync().Result);
            Assert.Equal(500, (int)noNotes["StatusCode"]);
            Assert.Equal("Version file not found in package", (string)noNotes["Message"]);
            Assert.Equal(200, (int)JObject.Parse(Upload(_other.Client, "/en-US/Upgrade/UploadVersionPatch", "file", "v7.zip",
                Zip("pkg/site/ReleaseNotes/version", "7.0.0.1\n2026-02-03", "pkg/site/upgrade-marker.txt", "7")).Content.ReadAsStringAsync().Result)["StatusCode"]);
            try
            {
                JObject answer = JObject.Parse((string)client.Post("/en-US/Upgrade/CheckVersion", "currVersion", "1.0.0.0")["Message"]);
                JObject latest = JObject.Parse((string)answer["Message"]);
                Assert.Equal("7.0.0.1", (string)latest["Version"]);
                Assert.Equal(500, (int)JObject.Parse((string)client.Post("/en-US/Upgrade/CheckVersion", "currVersion", "7.0.0.1")["Message"])["StatusCode"]);

                Assert.Equal(200, (int)client.Post("/en-US/Upgrade/UpgradeSystem", "downloadUrl", (string)latest["DownloadUrl"])["StatusCode"]);
                Until(() => File.Exists(Site("upgrade-marker.txt")));
                Until(() => (string)JObject.Parse((string)client.Post("/en-US/Release/GetCurrentVersion")["Message"] ?? "{}")["Version"] == "7.0.0.1");
            }
            finally
            {
                Until(() => !Running(Site("ExtKits/RenviraUpdater/RenviraUpdater.exe")));
                foreach (string dir in new[] { "ReleaseNotes", "upgTmp", "Patch" })
                    if (Directory.Exists(Site(dir))) Directory.Delete(Site(dir), true);
                File.Delete(Site("upgTmp.zip"));
                File.Delete(Site("upgrade-marker.txt"));
            }
        }

        [Fact]
        public void AtNightTheOtherServerRenewsItsCertificateOnce()
        {
            var https = new TcpListener(IPAddress.Loopback, 0);
            https.Start();
            var certificate = new X509Certificate2(Environment.GetEnvironmentVariable("SMTP_SINK_CERT"), "");
            Task.Run(() =>
            {
                // answers every request over TLS with 200 until stopped
                for (TcpClient peer; (peer = https.AcceptTcpClient()) != null;)
                    try
                    {
                        using (peer)
                        using (var tls = new SslStream(peer.GetStream()))
                        {
                            tls.AuthenticateAsServer(certificate);
                            tls.Read(new byte[4096], 0, 4096);
                            byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            tls.Write(ok, 0, ok.Length);
                        }
                    }
                    catch (IOException) { }
            });
            string log = _other.Site("ExtKits/Acme/letsencrypt.log");
            try
            {
                Assert.Equal(200, (int)_other.Client.Post("/en-US/Setting/SetSsl", "WebDomain", "127.0.0.1:" + ((IPEndPoint)https.LocalEndpoint).Port,
                    "WebRoot", "/var/www", "Email", "admin@example.com", "AutoRenew", "true", "ValidityDay", "90")["StatusCode"]);
                // the next request's filter finds the certificate due and starts the ACME client
                _other.Client.Post("/en-US/Setting/GetSsl");
                Until(() => File.Exists(log));
                _other.Client.Post("/en-US/Setting/GetSsl");
                Assert.Equal("--renew", File.ReadAllLines(log).Single().Substring(20));
                Assert.True(File.Exists(_other.Site("ExtKits/Acme/RenewConfig.xml")));
            }
            finally
            {
                https.Stop();
                File.Delete(_other.Site("ExtKits/Acme/SslConfig.xml"));
            }
        }
    }
}
