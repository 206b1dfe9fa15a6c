using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using MiraLin.Entity.Device;
using MongoDB.Bson;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;
using static Tests.Web.MaintenanceTests;

namespace Tests.Web
{
    /// <summary>Voice-quality reports from phones, and the SMS settings.</summary>
    [Collection("web")]
    public class QoSSmsTests
    {
        private readonly WebApp _app;

        public QoSSmsTests(WebApp app) { _app = app; }

        private string Report(string content)
        {
            using (var phone = new HttpClient())
                return phone.PostAsync(_app.Url + "/en-US/QoS/Index", new StringContent(content)).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void APhonesReportIsStoredWithItsScoreListedAndDeleted()
        {
            var client = _app.SignIn();
            string mac = AddDevices(client, "PHONE", 1)[0];
            Assert.Equal(200, (int)client.Post("/en-US/QoS/StartQoSService")["StatusCode"]);
            try
            {
                Assert.Equal("400 Bad Request", Report(""));
                string macText = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
                Assert.Equal("200OK", Report("VQSessionReport: CallTerm\r\nCallID: " + mac + "-call\r\nLocalID: <sip:100@127.0.0.1>\r\nRemoteID: <sip:200@127.0.0.1>\r\n"
                    + "LocalAddr: IP=127.0.0.1 PORT=5004 SSRC=0x11\r\nRemoteAddr: IP=127.0.0.1 PORT=5006 SSRC=0x22\r\nLocalMAC: " + macText + "\r\n"
                    + "LocalMetrics:\r\nTimestamps: START=2026-12-01T10:00:00Z STOP=2026-12-01T10:01:00Z\r\nSessionDesc: PT=0 PD=PCMU SR=8000\r\n"
                    + "PacketLoss: NLR=0.5 JDR=0.1\r\nQualityEst: RCQ=88 MOSLQ=4.3 MOSCQ=4.2\r\n"));

                JToken stored = WaitFor(() => ((client.Post("/en-US/QoS/GetQoSByPage", "start", "0")["data"] as JArray) ?? new JArray()).FirstOrDefault(q => (string)q["Mac"] == mac));
                Assert.NotNull(stored);
                Assert.Equal(200, (int)client.Post("/en-US/QoS/GetQoS", "qosDay", "DAILY")["StatusCode"]);

                // another owner's report is left
                var foreign = new CallQoSEntity { OwnerId = ObjectId.GenerateNewId().ToString(), Mac = "F" + mac };
                new CallQoSProxy().AddCallQoSs(new List<CallQoSEntity> { foreign });
                Assert.Equal(200, (int)client.Post("/en-US/QoS/DeleteQoSs", "qosIds[]", foreign.IdString)["StatusCode"]);
                Assert.Single(new CallQoSProxy().GetCallQoSsByMac("F" + mac));
                Assert.Equal(200, (int)client.Post("/en-US/QoS/DeleteQoSs", "qosIds[]", (string)stored["IdString"])["StatusCode"]);
                Assert.DoesNotContain(mac, client.PostText("/en-US/QoS/GetQoSByPage", "start", "0"));
            }
            finally
            {
                Assert.Equal(200, (int)client.Post("/en-US/QoS/StopQoSService")["StatusCode"]);
            }
        }

        [Fact]
        public void SmsSettingsAreAddedUpdatedListedAndDeleted()
        {
            var client = _app.SignIn();
            Func<string, string> config = secret => "{\"ProviderName\":\"Ali\",\"Condition\":\"{\\\"AccessKeyId\\\":\\\"key\\\",\\\"AccessKeySecret\\\":\\\"" + secret
                + "\\\",\\\"SignName\\\":\\\"RENVIRA\\\",\\\"AliTemplateList\\\":[{}]}\"}";
            Assert.Equal(400, (int)client.Post("/en-US/Home/UpdateSmsConfig", "smsConfig", config("s1"))["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Home/AddSMSConfig", "smsConfig", config("s1"))["StatusCode"]);
            Assert.Equal(400, (int)client.Post("/en-US/Home/AddSMSConfig", "smsConfig", config("s1"))["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Home/UpdateSmsConfig", "smsConfig", config("s2"))["StatusCode"]);

            JArray all = JArray.Parse((string)client.Post("/en-US/Home/GetAllSMSConfig")["Message"]);
            JToken ali = all.Single(c => (string)c["ProviderName"] == "Ali");
            Assert.Contains("s2", (string)ali["Condition"]);
            Assert.Equal(200, (int)client.Post("/en-US/Home/DeleteSmsConfig", "smsConfig", ali.ToString())["StatusCode"]);
            Assert.Empty(JArray.Parse((string)client.Post("/en-US/Home/GetAllSMSConfig")["Message"]));
        }
    }
}
