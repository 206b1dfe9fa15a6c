using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.MaintenanceTests;

namespace Tests.Web
{
    /// <summary>The Upgrade page's device firmware: a device fetches its upgrade configuration and then the firmware it names.</summary>
    [Collection("web")]
    public class UpgradeTests
    {
        private readonly WebApp _app;

        public UpgradeTests(WebApp app) { _app = app; }

        [Fact]
        public void ADeviceGetsItsUpgradeConfigurationAndThenTheFirmware()
        {
            var client = _app.SignIn();
            Assert.Equal(200, (int)JObject.Parse(Upload(client, "/en-US/Upgrade/FirmwareUpload", "file", "x1-2.0.bin", Encoding.ASCII.GetBytes("FIRMWARE-IMAGE")).Content.ReadAsStringAsync().Result)["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Upgrade/PrepareUpload", "model", "X1", "vendor", "Acme", "hwVersion", "HW2", "swVersion", "2.0", "firmware", "x1-2.0.bin")["StatusCode"]);
            try
            {
                using (var device = new HttpClient())
                {
                    Assert.Equal("404 Not Found", device.GetStringAsync(_app.Url + "/en-US/Upgrade/Index/acme_x9_hw2.txt").Result);
                    string config = device.GetStringAsync(_app.Url + "/en-US/Upgrade/Index/acme_x1_hw2.txt").Result;
                    Assert.Contains("Version=2.0", config);
                    string firmware = Array.Find(config.Split('\n'), l => l.StartsWith("Firmware=")).Substring("Firmware=".Length).Trim();
                    Assert.Contains("/en-US/File/Get?file=", firmware);
                    Assert.EndsWith("/x1-2.0.bin", firmware);
                    // the configuration uploaded again, as it was stored, replaces its entry and keeps the files
                    Assert.Equal(200, (int)JObject.Parse(Upload(client, "/en-US/Upgrade/UpgradeConfigUpload", "file", "acme_x1_hw2.txt", Encoding.ASCII.GetBytes(config.Replace(firmware, "x1-2.0.bin"))).Content.ReadAsStringAsync().Result)["StatusCode"]);
                    Assert.Equal(config, device.GetStringAsync(_app.Url + "/en-US/Upgrade/Index/acme_x1_hw2.txt").Result);
                    Assert.Equal("FIRMWARE-IMAGE", device.GetStringAsync(_app.Url + new Uri(firmware).PathAndQuery).Result);
                }
            }
            finally
            {
                client.Post("/en-US/Upgrade/DeleteUpgradeConfigs", "upgCfgs[]", "acme_x1_hw2.txt");
            }
        }
    }
}
