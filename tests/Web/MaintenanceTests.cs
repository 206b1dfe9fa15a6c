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
    }
}
