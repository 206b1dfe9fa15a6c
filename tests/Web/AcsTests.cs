using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using MiraLin.Entity.Account;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Device;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Web
{
    /// <summary>The TR-069 ACS at /en-US/Acs/Index, with a device played from 127.0.0.1.</summary>
    [Collection("web")]
    public class AcsTests
    {
        private readonly WebApp _app;

        public AcsTests(WebApp app) { _app = app; }

        private Cpe NewDevice(string password = null)
        {
            string mac = "0c17" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return new Cpe(_app.Url, mac, WebApp.Admin, password ?? BelsaRix.Utils.Encrypt.MD5_16(WebApp.Admin));   // HttpAuthorizeAttribute.Encrypt
        }

        /// <summary>Queues methods for the device from the device page (Acs/AcsRequest); returns their status keys.</summary>
        private string[] Queue(WebApp.Client client, string mac, string method, string parameters)
        {
            string body = "{\"AcsRequestBeanList\":[{\"Mac\":\"" + mac + "\",\"IsDetail\":true,\"AcsMethods\":[{\"Method\":\"" + method + "\",\"Params\":" + parameters + "}]}]}";
            var answer = JObject.Parse(client.Http.PostAsync("/en-US/Acs/AcsRequest", new System.Net.Http.StringContent(body)).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(200, (int)answer["StatusCode"]);
            return answer["StatusList"].Select(s => (string)s["Key"]).ToArray();
        }

        /// <summary>Waits until the server has taken the heartbeat's address for the device.</summary>
        public static void WaitForHeartbeat(string mac)
        {
            for (int i = 0; i < 50 && new CpeProxy().GetCpe(mac).UdpConnReqAddress == null; i++)
                Thread.Sleep(200);
        }

        private static JObject Status(WebApp.Client client, string key)
        {
            return JObject.Parse(client.Http.GetStringAsync("/en-US/Sse/GetTr069Status?Key=" + key).Result);
        }

        [Fact]
        public void InformIsAnsweredAndStoresTheDevice()
        {
            Cpe device = NewDevice();
            var answer = device.Inform("1 BOOT", "id-77");
            XDocument doc = XDocument.Parse(answer.Content.ReadAsStringAsync().Result);
            Assert.Equal(Tuple.Create("InformResponse", "id-77"), Cpe.Method(doc));

            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            CpeEntity cpe = new CpeProxy().GetCpe(device.Mac);
            Assert.Equal(owner, cpe.OwnerId);
            Assert.Equal("http://127.0.0.1:7547/" + device.Mac, cpe.CpeAddress);
            Assert.Equal(owner, new DeviceProxy().GetDeviceByMac(device.Mac).OwnerId);

            Assert.Equal(HttpStatusCode.Unauthorized, NewDevice("wrong").Inform("1 BOOT").StatusCode);
        }

        [Fact]
        public void AQueuedTaskReachesTheDeviceAndItsAnswerUpdatesTheStatus()
        {
            var client = _app.SignIn();
            Cpe device = NewDevice();
            device.Inform("1 BOOT");
            device.EndSession();
            Assert.Equal("200OK", device.Heartbeat());
            WaitForHeartbeat(device.Mac);

            const string name = "InternetGatewayDevice.DeviceInfo.UpTime";
            string key = Queue(client, device.Mac, "GetParameterValues", "\"[{\\\"Name\\\":\\\"" + name + "\\\"}]\"").Single();
            Assert.Equal("Processing", (string)Status(client, key)["StatusCode"]);
            Assert.StartsWith("GET http://127.0.0.1:", device.Receive("GET http"));   // the UDP connection request

            device.Inform("6 CONNECTION REQUEST");
            XDocument request = device.Post();
            Assert.Equal(Tuple.Create("GetParameterValues", key), Cpe.Method(request));
            Assert.Equal(name, request.Descendants("string").Single().Value);

            device.Post(device.GetParameterValuesResponse(key, name, "3600"));
            JObject status = Status(client, key);
            Assert.Equal("Done", (string)status["StatusCode"]);
        }

        [Fact]
        public void AFaultAnswerMarksTheTaskFailed()
        {
            var client = _app.SignIn();
            Cpe device = NewDevice();
            device.Inform("1 BOOT");
            device.EndSession();
            device.Heartbeat();
            WaitForHeartbeat(device.Mac);

            string key = Queue(client, device.Mac, "SetParameterValues",
                "\"[{\\\"Name\\\":\\\"InternetGatewayDevice.DeviceInfo.ProvisioningCode\\\",\\\"Value\\\":\\\"x\\\",\\\"ValueType\\\":\\\"xsd:string\\\"}]\"").Single();
            device.Inform("6 CONNECTION REQUEST");
            Assert.Equal(Tuple.Create("SetParameterValues", key), Cpe.Method(device.Post()));
            device.Post(device.Fault(key, 9007, "Invalid parameter value"));
            JObject status = Status(client, key);
            Assert.Equal("Error", (string)status["StatusCode"]);
            Assert.Equal(9007, (int)status["FaultCode"]);
        }

        [Fact]
        public void ATaskWithoutAnAnswerTimesOut()
        {
            string key = "timeout-" + Guid.NewGuid().ToString("N");
            var status = new BelsaRix.Controllers.Status { Key = key, Mac = "0c1700000000", StatusCode = "Processing", OwnerId = "x" };
            BelsaRix.Controllers.FollowStatus.GetInstance().AddStatus(key, status);
            status.LastTime -= 151;
            BelsaRix.Controllers.FollowStatus.GetInstance().Clear();
            Assert.Null(BelsaRix.Controllers.FollowStatus.GetInstance().GetStatus(key));
            Assert.Equal("Timeout", new TR069StatusProxy().GetStatusByKey(key, status.CreateTime).Status.StatusCode);
        }

        [Fact]
        public void ADoorUnitUploadsItsAccessLogWhenAsked()
        {
            var client = _app.SignIn();
            Cpe device = NewDevice();
            device.Inform("1 BOOT");
            device.EndSession();
            device.Heartbeat();
            WaitForHeartbeat(device.Mac);

            string key = (string)JObject.Parse((string)client.Post("/en-US/Acs/EgsLogUpload", "mac", device.Mac)["Message"])["Key"];
            device.Inform("6 CONNECTION REQUEST");
            XDocument upload = device.Post();
            Assert.Equal(Tuple.Create("Upload", key), Cpe.Method(upload));
            string url = upload.Descendants("URL").Single().Value;
            Assert.EndsWith("/en-US/File/FreeUploadEgsLog?" + key, url);

            string log = "Index,Result,Time,Operator,Card,Type\r\n1,OK,2026/12/01 10:00:00,door,C100,card\r\n2,DENIED,2026/12/01 10:05:00,door,C200,card\r\n";
            using (var http = new System.Net.Http.HttpClient())
                Assert.True(http.PutAsync(_app.Url + new Uri(url).PathAndQuery, new System.Net.Http.StringContent(log)).Result.IsSuccessStatusCode);
            Assert.Equal("Done", (string)Status(client, key)["StatusCode"]);
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            Assert.Equal(new[] { "DENIED", "OK" }, new global::MiraLin.Entity.Log.EgsLogProxy(owner).GetLogsByMac(device.Mac).Select(l => l.Result).OrderBy(r => r));
        }
    

        /// <summary>Runs a check on a booted door unit, its model (the device's ProductClass) set up as one that opens doors.</summary>
        private void WithDoorUnit(Action<WebApp.Client, Cpe> check)
        {
            var client = _app.SignIn();
            Assert.Equal(200, (int)client.Post("/en-US/Model/AddModel", "model", "{\"Model\":\"EGS\",\"SupportDoorOpen\":true}")["StatusCode"]);
            try
            {
                Cpe device = NewDevice();
                device.Inform("1 BOOT");
                device.EndSession();
                device.Heartbeat();
                WaitForHeartbeat(device.Mac);
                check(client, device);
            }
            finally
            {
                client.Post("/en-US/Model/DeleteModels", "modelName[]", "EGS");
            }
        }

        [Fact]
        public void ADoorUnitOpensItsDoorWhenAsked()
        {
            WithDoorUnit((client, device) =>
            {
                string key = (string)JObject.Parse((string)client.Post("/en-US/Acs/OpenDoor", "mac", device.Mac, "model", "EGS", "openCode", "true")["Message"])["Key"];
                device.Inform("6 CONNECTION REQUEST");
                XDocument request = device.Post();
                Assert.Equal(Tuple.Create("SetParameterValues", key), Cpe.Method(request));
                Assert.Equal("InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.AccessController", request.Descendants("Name").Single().Value);
                Assert.Equal("1", request.Descendants("Value").Single().Value);
                device.EndSession(device.SetParameterValuesResponse(key));
                Assert.Equal("Done", (string)Status(client, key)["StatusCode"]);
            });
        }

        [Fact]
        public void ACardSentToADoorUnitIsAddedThereAndBound()
        {
            WithDoorUnit((client, device) =>
            {
                JObject added = client.Post("/en-US/Card/AddAdminCard", "card", "{\"Name\":\"Keeper\",\"CardId\":\"K" + device.Mac + "\"}");
                string cardId = (string)JObject.Parse((string)added["Message"])["IdString"];
                Assert.Equal(200, (int)client.Post("/en-US/Card/AddCards2Egses", "cardType", "CARD_ADMIN", "macs[]", device.Mac, "cardIds[]", cardId)["StatusCode"]);

                device.Inform("6 CONNECTION REQUEST");
                XDocument request = device.Post();
                Tuple<string, string> method = Cpe.Method(request);
                Assert.Equal("AddObject", method.Item1);
                Assert.Equal("InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access.", request.Descendants("ObjectName").Single().Value);
                Assert.Contains("ID=K" + device.Mac, request.Descendants("ParameterKey").Single().Value);
                device.EndSession(device.AddObjectResponse(method.Item2, 1, 0));
                Assert.Equal(new[] { cardId }, new DOCProxy().GetDOCByMac(device.Mac, true).AdminCardIdList);
            });
        }
    

        /// <summary>Stores a card assignment left pending for the device (as a timed-out one is) and returns the card's id.</summary>
        private static string PendCard(WebApp.Client client, Cpe device, out string pendingId)
        {
            JObject added = client.Post("/en-US/Card/AddAdminCard", "card", "{\"Name\":\"Late\",\"CardId\":\"L" + device.Mac + "\"}");
            string cardId = (string)JObject.Parse((string)added["Message"])["IdString"];
            var pending = new global::MiraLin.Entity.Card.CardPendingTaskEntity { Action = "HM_ACT_CARD_ASS", Method = "AssignCardsToEgses", Owner = WebApp.Admin,
                OwnerId = new AccountProxy().GetAccount(WebApp.Admin).IdString, CardType = "CARD_ADMIN", Mac = device.Mac, CardIdList = new System.Collections.Generic.List<string> { cardId } };
            new global::MiraLin.Entity.Card.CardPendingTaskProxy().AddCardPendingTasks(new System.Collections.Generic.List<global::MiraLin.Entity.Card.CardPendingTaskEntity> { pending });
            pendingId = pending.IdString;
            return cardId;
        }

        /// <summary>Takes the replayed AddObject for the card in the device's session and accepts it.</summary>
        private static void AcceptReplayedCard(Cpe device, string cardId)
        {
            XDocument request = device.Post();
            Tuple<string, string> method = Cpe.Method(request);
            Assert.Equal("AddObject", method.Item1);
            Assert.Contains("ID=L" + device.Mac, request.Descendants("ParameterKey").Single().Value);
            device.EndSession(device.AddObjectResponse(method.Item2, 2, 0));
            Assert.Equal(new[] { cardId }, new DOCProxy().GetDOCByMac(device.Mac, true).AdminCardIdList);
        }

        [Fact]
        public void APendingCardTaskIsReplayedOnTheNextInform()
        {
            WithDoorUnit((client, device) =>
            {
                string pendingId;
                string cardId = PendCard(client, device, out pendingId);
                device.Inform("2 PERIODIC");
                AcceptReplayedCard(device, cardId);
                Assert.Null(new global::MiraLin.Entity.Card.CardPendingTaskProxy().GetCardPendingTaskByMac(device.Mac));
            });
        }

        [Fact]
        public void RetryOnTheFaultPageReplaysAPendingCardTask()
        {
            WithDoorUnit((client, device) =>
            {
                string pendingId;
                string cardId = PendCard(client, device, out pendingId);
                Assert.Equal(200, (int)client.Post("/en-US/Fault/Retry", "id", pendingId)["StatusCode"]);
                Assert.Null(new global::MiraLin.Entity.Card.CardPendingTaskProxy().GetCardPendingTaskById(pendingId));
                Assert.StartsWith("GET http://127.0.0.1:", device.Receive("GET http"));   // the UDP connection request
                device.Inform("6 CONNECTION REQUEST");
                AcceptReplayedCard(device, cardId);
            });
        }
    }
}
