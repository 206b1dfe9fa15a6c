using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests.Web
{
    /// <summary>The Setting page's FDPS actions against the FDPS redirect server stand-in on 127.0.0.1.</summary>
    [Collection("web")]
    public class FdpsTests
    {
        private readonly WebApp _app;

        public FdpsTests(WebApp app) { _app = app; }

        [Fact]
        public void TheOutreachPageRegistersDevicesOnTheRedirectServer()
        {
            var client = _app.SignIn();
            Assert.Equal(500, (int)client.Post("/en-US/Setting/SetFdpsAccout", "FdpsUserName", "u", "FdpsPassWord", "p", "FdpsServerAddress", "http://127.0.0.1:18091/")["StatusCode"]);

            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FdpsServer.exe") + "\" 18090") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process fdps = Process.Start(start))
            {
                try
                {
                    fdps.StandardOutput.ReadLine();   // listening
                    Assert.Equal(200, (int)client.Post("/en-US/Setting/SetFdpsAccout", "FdpsUserName", "u", "FdpsPassWord", "p", "FdpsServerAddress", "http://127.0.0.1:18090/")["StatusCode"]);
                    Assert.Equal(200, (int)client.Post("/en-US/Setting/FdpsCheck")["StatusCode"]);
                    Assert.Equal(200, (int)client.Post("/en-US/Setting/AddFdpsGroup", "groupName", "site-a", "url", "http://127.0.0.1:8080/en-US/Acs/Index")["StatusCode"]);
                    Assert.Equal(200, (int)client.Post("/en-US/Setting/AddFdpsGroup", "groupName", "site-b", "url", "http://127.0.0.1:8081/en-US/Acs/Index")["StatusCode"]);

                    Assert.Equal(200, (int)client.Post("/en-US/Setting/FdpsRegisterDevice", "mac", "0c1c00000001", "groupName", "site-a")["StatusCode"]);
                    Assert.Equal(500, (int)client.Post("/en-US/Setting/FdpsRegisterDevice", "mac", "0c1c00000001", "groupName", "site-a")["StatusCode"]);
                    Assert.Equal(200, (int)client.Post("/en-US/Setting/FdpsRegisterDeviceList", "macs[]", "0c1c00000002,0c1c00000003", "groupName", "site-a")["StatusCode"]);
                    Assert.Equal(200, (int)client.Post("/en-US/Setting/EditFdpsDevice", "mac", "0c1c00000003", "groupName", "site-b")["StatusCode"]);
                    Assert.Equal("site-b", (string)client.Post("/en-US/Setting/CheckFdpsDevice", "mac", "0c1c00000003")["Message"]);
                    string inA = (string)client.Post("/en-US/Setting/GetFdpsGroupDeviceList", "groupName", "site-a")["Message"];
                    Assert.Contains("0c1c00000002", inA);
                    Assert.DoesNotContain("0c1c00000003", inA);

                    Assert.Equal(200, (int)client.Post("/en-US/Setting/FdpsDeRegisterDeviceList", "macs[]", "0c1c00000001,0c1c00000002")["StatusCode"]);
                    Assert.Equal(500, (int)client.Post("/en-US/Setting/CheckFdpsDevice", "mac", "0c1c00000001")["StatusCode"]);
                    Assert.Equal(200, (int)client.Post("/en-US/Setting/DeleteFdpsGroup", "groupName", "site-a")["StatusCode"]);
                    Assert.DoesNotContain("site-a", (string)client.Post("/en-US/Setting/GetFdpsGroupList", "limit", "10")["Message"]);
                }
                finally
                {
                    fdps.Kill();
                }
            }
        }
    }
}
