using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using MiraLin.Entity.Account;
using MiraLin.Entity.Log;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Web
{
    /// <summary>
    /// The maintenance jobs of the Home, Setting and Release pages: services under mono-service,
    /// update packages, data clean-up and transfer, SSL settings, domains on the IIS stand-in,
    /// the host's restart and performance figures.
    /// </summary>
    [Collection("web")]
    public class MaintenanceTests
    {
        private readonly WebApp _app;

        public MaintenanceTests(WebApp app) { _app = app; }

        private static string Site(string path) { return Path.Combine(WebApp.Root, path); }

        /// <summary>True when a process runs whose command line names the file.</summary>
        public static bool Running(string file)
        {
            return Directory.GetDirectories("/proc").Any(d =>
            {
                try { return File.ReadAllText(d + "/cmdline").Split('\0').Contains(file); }
                catch (IOException) { return false; }
            });
        }

        public static void Until(Func<bool> done, int seconds = 30)
        {
            for (DateTime until = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(300))
                Assert.True(DateTime.Now < until, "timed out");
        }

        /// <summary>Probes every 300 ms for up to the seconds; returns the first answer that is not null, or null.</summary>
        public static T WaitFor<T>(Func<T> probe, int seconds = 15) where T : class
        {
            for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(300))
            {
                T value = probe();
                if (value != null)
                    return value;
            }
            return null;
        }

        /// <summary>A zip of the entries (name, text, name, text...), with their folders.</summary>
        public static byte[] Zip(params string[] entries)
        {
            var memory = new MemoryStream();
            using (var zip = new ZipOutputStream(memory) { IsStreamOwner = false })
            {
                var folders = new HashSet<string>();
                for (int i = 0; i < entries.Length; i += 2)
                {
                    for (int slash = entries[i].IndexOf('/'); slash > 0; slash = entries[i].IndexOf('/', slash + 1))
                        if (folders.Add(entries[i].Substring(0, slash + 1)))
                            zip.PutNextEntry(new ZipEntry(entries[i].Substring(0, slash + 1)));
                    zip.PutNextEntry(new ZipEntry(entries[i]));
                    byte[] data = Encoding.UTF8.GetBytes(entries[i + 1]);
                    zip.Write(data, 0, data.Length);
                }
            }
            return memory.ToArray();
        }

        /// <summary>Posts a file as the page's upload form does (field, file name), with more fields.</summary>
        public static HttpResponseMessage Upload(WebApp.Client client, string path, string field, string fileName, byte[] data, params string[] fields)
        {
            var form = new MultipartFormDataContent { { new ByteArrayContent(data), field, fileName } };
            for (int i = 0; i < fields.Length; i += 2)
                form.Add(new StringContent(fields[i + 1]), fields[i]);
            return client.Http.PostAsync(path, form).Result;
        }

        [Fact]
        public void ServicesStartAndStopUnderMonoServiceAndTakeAnUpgradePackage()
        {
            var client = _app.SignIn();
            string tracker = Site("ExtKits/OverdueTracker/OverdueTracker.exe"), orientator = Site("ExtKits/DeviceOrientator/DeviceOrientator.exe");
            string log = Site("ExtKits/DeviceOrientator/DeviceOrientator.log"), notes = Site("ExtKits/DeviceOrientator/notes.txt");
            File.Delete(log);
            try
            {
                Assert.Equal(HttpStatusCode.Redirect, client.Http.GetAsync("/en-US/Home/StartOverdueTransferService").Result.StatusCode);
                Assert.True(Running(tracker));
                client.Http.GetAsync("/en-US/Home/StopOverdueTransferService").Wait();
                Until(() => !Running(tracker));

                client.Http.GetAsync("/en-US/Home/StartDeviceOrientateService").Wait();
                Until(() => File.Exists(log));
                Assert.True(Running(orientator));
                // an installed service is uninstalled, its files replaced, and it is installed and started again
                Upload(client, "/en-US/Home/UpgradeService", "uploadService", "dos 2.zip", Zip("dos/notes.txt", "v2"), "serviceType", "DOS");
                Assert.Equal("v2", File.ReadAllText(notes));
                Until(() => File.ReadAllLines(log).Select(l => l.Substring(20)).SequenceEqual(new[] { "started", "stopped", "started" }));
                Assert.True(Running(orientator));
            }
            finally
            {
                client.Http.GetAsync("/en-US/Home/StopOverdueTransferService").Wait();
                client.Http.GetAsync("/en-US/Home/StopDeviceOrientateService").Wait();
                File.Delete(notes);
                if (Directory.Exists(Site("ExtKits/ServicePatch"))) Directory.Delete(Site("ExtKits/ServicePatch"), true);
            }
            Until(() => !Running(orientator));
        }

        [Fact]
        public void AnUpdatePackageIsAppliedToTheSiteAndReleaseNotesAreRead()
        {
            var client = _app.SignIn();
            string marker = Site("update-marker.txt"), siteState = Path.Combine(Environment.GetEnvironmentVariable("IIS_STANDIN_ROOT"), "sites", "RENVIRA");
            try
            {
                // RenviraUpdater stops the site, copies the package's folder holding ReleaseNotes over it, starts it
                Upload(client, "/en-US/Home/UpdateSystem", "uploadSystem", "system patch.zip", Zip("pkg/site/ReleaseNotes/version", "9.8.7.6\n2026-01-02",
                    "pkg/site/ReleaseNotes/V9.8.7.html", "<p>fixed</p>", "pkg/site/update-marker.txt", "new"));
                Until(() => File.Exists(marker));
                Until(() => File.ReadAllLines(siteState)[0] == "Started");
                Assert.Equal("9.8.7.6", (string)JObject.Parse((string)client.Post("/en-US/Release/GetCurrentVersion")["Message"])["Version"]);
                Assert.Contains("V9.8.7", (string)client.Post("/en-US/Release/GetHistoryVersion")["Message"]);
                Assert.Equal("<p>fixed</p>", (string)client.Post("/en-US/Release/GetReleaseNote", "version", "V9.8.7")["Message"]);
                Assert.Equal(500, (int)client.Post("/en-US/Release/GetReleaseNote", "version", "V0.0.1")["StatusCode"]);

                // the updater itself is replaced from a package while it does not run
                Until(() => !Running(Site("ExtKits/RenviraUpdater/RenviraUpdater.exe")));
                Upload(client, "/en-US/Home/UpdateApp", "uploadApp", "updater.zip", Zip("kit/updater-notes.txt", "notes"));
                Assert.True(File.Exists(Site("ExtKits/RenviraUpdater/updater-notes.txt")));
            }
            finally
            {
                foreach (string dir in new[] { "ReleaseNotes", "Patch", "ExtKits/RenviraUpdater/Patch" })
                    if (Directory.Exists(Site(dir))) Directory.Delete(Site(dir), true);
                File.Delete(marker);
                File.Delete(Site("ExtKits/RenviraUpdater/updater-notes.txt"));
            }
        }

        [Fact]
        public void AClientPackageReplacesTheRenviraClientProgram()
        {
            var client = _app.SignIn();
            string template = Site("ExtKits/RenviraClients/RENVIRA_Client"), marker = Path.Combine(template, "client-notes.txt");
            // the program's files as they are, plus one more
            var memory = new MemoryStream();
            using (var zip = new ZipOutputStream(memory) { IsStreamOwner = false })
            {
                foreach (string file in Directory.GetFiles(template))
                {
                    zip.PutNextEntry(new ZipEntry("RENVIRA_Client/" + Path.GetFileName(file)));
                    byte[] data = File.ReadAllBytes(file);
                    zip.Write(data, 0, data.Length);
                }
                zip.PutNextEntry(new ZipEntry("RENVIRA_Client/client-notes.txt"));
                zip.Write(Encoding.UTF8.GetBytes("v2"), 0, 2);
            }
            try
            {
                Upload(client, "/en-US/Home/UpdateRENVIRAClient", "uploadClient", "RENVIRA_Client.zip", memory.ToArray(), "force", "false");
                Until(() => File.Exists(marker));
                Assert.True(File.Exists(Path.Combine(template, "SolmeRo.exe")));
            }
            finally
            {
                Until(() => !Directory.Exists(template + "_unpack"));
                File.Delete(Site("ExtKits/RenviraClients/RENVIRA_Client.zip"));
                foreach (string file in Directory.GetFiles(Site("ExtKits/RenviraClients"), "client-notes.txt", SearchOption.AllDirectories))
                    File.Delete(file);
            }
        }

        [Fact]
        public void OverdueRecordsAreArchivedThenRemovedByTheChosenKinds()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString, user = "old" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var logs = new LogProxy(owner);
            logs.AddLogs(new List<LogEntity> { new LogEntity { OwnerId = owner, User = user, Action = "A", CreateTime = "2001-01-01 10:00:00" },
                new LogEntity { OwnerId = owner, User = user, Action = "B", CreateTime = "2001-01-03 10:00:00" } });
            JObject kinds = JObject.Parse((string)client.Post("/en-US/Home/GetBackuperTypeList")["Message"]);
            Assert.Equal(new[] { "Log", "Alert", "EgsLog", "TraceLog", "TaskStatus", "Tr069Status" }, kinds.Properties().Select(p => p.Name));

            // an unknown kind alone does nothing
            Assert.Equal(200, (int)client.Post("/en-US/Home/RemoveOverdueData", "date", "2001-01-02", "backupers", "Nothing")["StatusCode"]);
            Thread.Sleep(1000);
            Assert.NotNull(logs.GetLog(user, "2001-01-01 10:00:00"));

            Assert.Equal(200, (int)client.Post("/en-US/Home/RemoveOverdueData", "date", "2001-01-02", "backupers", "Nothing,Log")["StatusCode"]);
            Until(() => logs.GetLog(user, "2001-01-01 10:00:00") == null);
            Assert.NotNull(logs.GetLog(user, "2001-01-03 10:00:00"));
            // ExtKits/OverdueTracker/log, the service's Log folder where names ignore case (Windows, MONO_IOMAP)
            string archive = Directory.GetFiles(Site("ExtKits/OverdueTracker"), "log" + owner + "_2001-01-02_(Manual).xls", SearchOption.AllDirectories).Single();
            File.Delete(archive);
            Assert.Equal("log", Path.GetFileName(Path.GetDirectoryName(archive)).ToLower());
        }

        [Fact]
        public void OldSharedRecordsMoveIntoTheirOwnersCollectionsOnce()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString, user = "moved" + Guid.NewGuid().ToString("N").Substring(0, 6);
            new LogProxy("").AddLogs(new List<LogEntity> { new LogEntity { OwnerId = owner, User = user, Action = "A", CreateTime = "2020-01-01 10:00:00" } });
            Assert.Equal(200, (int)client.Post("/en-US/Home/TransferData")["StatusCode"]);
            Assert.NotNull(new LogProxy(owner).GetLog(user, "2020-01-01 10:00:00"));
            Assert.Null(new LogProxy("").GetLog(user, "2020-01-01 10:00:00"));
            Assert.Equal(500, (int)client.Post("/en-US/Home/TransferData")["StatusCode"]);
        }

        [Fact]
        public void TheFirstSslSettingsAreKept()
        {
            var client = _app.SignIn();
            string file = Site("ExtKits/Acme/SslConfig.xml");
            File.Delete(file);
            try
            {
                Assert.Null((string)JObject.Parse((string)client.Post("/en-US/Setting/GetSsl")["Message"])["WebDomain"]);
                // nothing answers HTTPS there, so no renewal starts even at night
                Assert.Equal(200, (int)client.Post("/en-US/Setting/SetSsl", "WebDomain", "127.0.0.1:1", "WebRoot", "/var/www", "Email", "admin@example.com", "AutoRenew", "true", "ValidityDay", "60")["StatusCode"]);
                JObject ssl = JObject.Parse((string)client.Post("/en-US/Setting/GetSsl")["Message"]);
                Assert.Equal("127.0.0.1:1", (string)ssl["WebDomain"]);
                Assert.Equal(60, (int)ssl["ValidityDay"]);
                Assert.Equal(500, (int)client.Post("/en-US/Setting/SetSsl", "WebDomain", "127.0.0.1:1", "WebRoot", "", "Email", "a@b.c", "AutoRenew", "true", "ValidityDay", "60")["StatusCode"]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void DomainsAreBoundToTheSiteInIis()
        {
            var client = _app.SignIn();
            string config = File.ReadAllText(Site("DomainConfig.xml"));
            string site = Path.Combine(Environment.GetEnvironmentVariable("IIS_STANDIN_ROOT"), "sites", "RENVIRA");
            Func<string[]> bindings = () => File.ReadAllLines(site).Skip(1).ToArray();
            try
            {
                Assert.Equal(200, (int)client.Post("/en-US/Home/SetDomain", "Domain", "dm.example", "ProtocolType", "http")["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Home/SetDomain", "Domain", "dm.example", "ProtocolType", "https")["StatusCode"]);
                Assert.Equal(500, (int)client.Post("/en-US/Home/SetDomain", "Domain", "dm.example", "ProtocolType", "http")["StatusCode"]);
                Assert.Equal(500, (int)client.Post("/en-US/Home/SetDomain", "Domain", "dm.example", "ProtocolType", "ftp")["StatusCode"]);
                Assert.Equal(new[] { "http *:80:dm.example", "https *:443:dm.example" }, bindings());

                Assert.Equal(200, (int)client.Post("/en-US/Home/UpdateDomain", "OldDomain", "dm.example", "NewDomain", "dm2.example", "ProtocolType", "https")["StatusCode"]);
                Assert.Equal(500, (int)client.Post("/en-US/Home/UpdateDomain", "OldDomain", "none.example", "NewDomain", "dm3.example", "ProtocolType", "http")["StatusCode"]);
                Assert.Equal(new[] { "http *:80:dm.example", "https *:443:dm2.example" }, bindings());

                Assert.Equal(200, (int)client.Post("/en-US/Home/DeleteDomain", "Domain[]", "dm.example,dm2.example")["StatusCode"]);
                Assert.Empty(bindings());
                Assert.DoesNotContain("dm", File.ReadAllText(Site("DomainConfig.xml")));
            }
            finally
            {
                File.WriteAllText(Site("DomainConfig.xml"), config);
            }
        }

        [Fact]
        public void RestartingIisRestartsTheHost()
        {
            var client = _app.SignIn();
            Assert.Equal(200, (int)client.Send("/en-US/Home/GetSystemInfo").StatusCode);
            client.Post("/en-US/Home/RestartIIS");
            // the sessions of the old process are gone once the new one answers
            Until(() =>
            {
                try { return client.Send("/en-US/Home/GetSystemInfo").StatusCode == HttpStatusCode.Unauthorized; }
                catch (AggregateException) { return false; }
            }, 90);
            Assert.Equal(200, (int)_app.SignIn().Send("/en-US/Home/GetSystemInfo").StatusCode);
        }

        [Fact]
        public void PerformanceFiguresAreThisMachinesAndItsWatchedPrograms()
        {
            var client = _app.SignIn();
            client.Post("/en-US/Home/GetPerformanceData");
            client.Http.GetAsync("/en-US/Home/StartDeviceOrientateService").Wait();
            try
            {
                // every request collects anew, so the first one after the start names the process
                JObject figures = JObject.Parse((string)client.Post("/en-US/Home/GetPerformanceData")["Message"]);
                JToken server = figures["ServerInfoList"];
                Assert.Equal(new[] { "Cpu", "Memory", "/" }, server.Select(s => (string)s["PropertyName"]));
                Assert.True((double)server[0]["UsageRate"] > 0);
                foreach (JToken figure in server.Skip(1))
                    Assert.True((double)figure["TotalSize"] > 0 && (double)figure["AvailSize"] > 0 && (double)figure["UsageRate"] > 0);
                Assert.True((double)server[2]["RenviraSize"] > 0);
                JToken orientator = figures["ProcessInfoList"].First(p => ((string)p["ProcessName"]).EndsWith("/DeviceOrientator"));
                Assert.True((double)orientator["MemorySizeKb"] > 0 && (double)orientator["MemoryUsage"] > 0);
            }
            finally
            {
                client.Http.GetAsync("/en-US/Home/StopDeviceOrientateService").Wait();
            }
        }
    }
}
