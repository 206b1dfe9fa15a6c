using System;
using System.Collections.Generic;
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

        private static Cpe NewDevice(string url, string macPrefix = "0c17", string password = null)
        {
            string mac = macPrefix + Guid.NewGuid().ToString("N").Substring(0, 8);
            return new Cpe(url, mac, WebApp.Admin, password ?? BelsaRix.Utils.Encrypt.MD5_16(WebApp.Admin));   // HttpAuthorizeAttribute.Encrypt
        }

        /// <summary>
        /// A new device (its MAC the prefix and eight hex digits) that has booted (Inform "1 BOOT", its
        /// session ended) and sent a heartbeat the server has taken; heartbeat is the server's answer to it.
        /// </summary>
        internal static Cpe BootedDevice(string url, out string heartbeat, string macPrefix = "0c17")
        {
            Cpe device = NewDevice(url, macPrefix);
            device.Inform("1 BOOT");
            device.EndSession();
            heartbeat = device.Heartbeat();
            WaitForHeartbeat(device.Mac);
            return device;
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

        internal static JObject Status(WebApp.Client client, string key)
        {
            return JObject.Parse(client.Http.GetStringAsync("/en-US/Sse/GetTr069Status?Key=" + key).Result);
        }

        [Fact]
        public void InformIsAnsweredAndStoresTheDevice()
        {
            Cpe device = NewDevice(_app.Url);
            var answer = device.Inform("1 BOOT", "id-77");
            XDocument doc = XDocument.Parse(answer.Content.ReadAsStringAsync().Result);
            Assert.Equal(Tuple.Create("InformResponse", "id-77"), Cpe.Method(doc));

            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            CpeEntity cpe = new CpeProxy().GetCpe(device.Mac);
            Assert.Equal(owner, cpe.OwnerId);
            Assert.Equal("http://127.0.0.1:7547/" + device.Mac, cpe.CpeAddress);
            Assert.Equal(owner, new DeviceProxy().GetDeviceByMac(device.Mac).OwnerId);

            Assert.Equal(HttpStatusCode.Unauthorized, NewDevice(_app.Url, password: "wrong").Inform("1 BOOT").StatusCode);
        }

        [Fact]
        public void AQueuedTaskReachesTheDeviceAndItsAnswerUpdatesTheStatus()
        {
            var client = _app.SignIn();
            string heartbeat;
            Cpe device = BootedDevice(_app.Url, out heartbeat);
            Assert.Equal("200OK", heartbeat);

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
        public void AFirmwareUploadedForADeviceIsDownloadedByIt()
        {
            var client = _app.SignIn();
            Cpe device = BootedDevice(_app.Url, out _);

            var form = new System.Net.Http.MultipartFormDataContent();
            var image = new System.Net.Http.ByteArrayContent(System.Text.Encoding.ASCII.GetBytes("NEW-FIRMWARE"));
            image.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(image, "file", "egs-2.0.bin");
            form.Add(new System.Net.Http.StringContent("EGS"), "model");
            form.Add(new System.Net.Http.StringContent(device.Mac), "macs");
            JObject answer = JObject.Parse(client.Http.PostAsync("/en-US/Cpe/UpgradeDevice", form).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(200, (int)answer["StatusCode"]);
            string key = (string)answer["StatusList"][0]["Key"];

            device.Inform("6 CONNECTION REQUEST");
            XDocument download = device.Post();
            Assert.Equal(Tuple.Create("Download", key), Cpe.Method(download));
            Assert.Equal("1 Firmware Upgrade Image", download.Descendants("FileType").Single().Value);
            using (var http = new System.Net.Http.HttpClient())
                Assert.Equal("NEW-FIRMWARE", http.GetStringAsync(_app.Url + new Uri(download.Descendants("URL").Single().Value).PathAndQuery).Result);
            device.EndSession(device.Answer(key, "DownloadResponse", "<Status>1</Status><StartTime>0001-01-01T00:00:00Z</StartTime><CompleteTime>0001-01-01T00:00:00Z</CompleteTime>"));
            Assert.Equal("Done", (string)Status(client, key)["StatusCode"]);
        }

        private const string ProvisioningCode = "InternetGatewayDevice.DeviceInfo.ProvisioningCode";

        /// <summary>
        /// Runs a check while a page of the common parameter pages (ProvCommon, mixed into Common.xml)
        /// holds the device's ProvisioningCode; the page is removed afterwards.
        /// </summary>
        private void WithCodePage(string page, Action<WebApp.Client> check)
        {
            var client = _app.SignIn();
            client.Post("/en-US/Provision/AddPage", "model", "Prov", "type", "Common", "pageName", page);
            client.Post("/en-US/Provision/AddParam", "model", "Prov", "type", "Common", "pageName", page, "param", ProvisionTests.Param(ProvisioningCode, "Code", ""));
            try
            {
                check(client);
            }
            finally
            {
                client.Post("/en-US/Provision/RemovePage", "model", "Prov", "type", "Common", "pageName", page);
            }
        }

        /// <summary>
        /// Plays a device that keeps the parameter's value (at first "original") through the ACS's session:
        /// it answers GetParameterNames (asserting the path asked for) with the parameter list, reads with
        /// the value, and takes writes as the new value. Asserts the session ends; returns the values written.
        /// </summary>
        private static List<string> KeepParameter(Cpe device, string name, string namesPath, string parameterList)
        {
            string value = "original";
            var written = new List<string>();
            XDocument request = device.Post();
            for (int i = 0; request != null && i < 20; i++)
            {
                Tuple<string, string> method = Cpe.Method(request);
                if (method.Item1 == "GetParameterNames")
                {
                    Assert.Equal(namesPath, request.Descendants("ParameterPath").Single().Value);
                    request = device.Post(device.Answer(method.Item2, "GetParameterNamesResponse", parameterList));
                }
                else if (method.Item1 == "GetParameterValues")
                    request = device.Post(request.Descendants("string").Any() ? device.GetParameterValuesResponse(method.Item2, name, value) : device.GetParameterValuesResponse(method.Item2));
                else
                {
                    Assert.Equal("SetParameterValues", method.Item1);
                    value = request.Descendants("Value").Single().Value;
                    written.Add(value);
                    request = device.Post(device.SetParameterValuesResponse(method.Item2));
                }
            }
            Assert.Null(request);
            return written;
        }

        [Fact]
        public void AParameterTestWritesATestValueReadsItBackAndRestoresTheOriginal()
        {
            const string name = ProvisioningCode;
            // the module is a page of the common parameter pages
            WithCodePage("TestModule", client =>
            {
                Cpe device = BootedDevice(_app.Url, out _);

                JObject answer = client.Post("/en-US/Cpe/ParameterTest", "mac", device.Mac, "moduleNames[]", "TestModule");
                Assert.Equal(200, (int)answer["StatusCode"]);
                string key = (string)JObject.Parse((string)answer["Message"])["Key"];
                device.Inform("6 CONNECTION REQUEST");

                // the device keeps the value, answers reads with it and takes writes
                List<string> written = KeepParameter(device, name, name,
                    "<ParameterList><ParameterInfoStruct><Name>" + name + "</Name><Writable>1</Writable></ParameterInfoStruct></ParameterList>");
                Assert.Equal(2, written.Count);
                Assert.NotEqual("original", written[0]);
                Assert.Equal("original", written[1]);
                Assert.Equal("Done", (string)Status(client, key)["StatusCode"]);
                string report = System.IO.File.ReadAllText(System.IO.Path.Combine(WebApp.Root, "RENVIRA_FILES", "CpeParamTest", device.Mac + ".xml"));
                Assert.Contains("<Readable>true</Readable>", report);
                Assert.Contains("<Writable>true</Writable>", report);
            });
        }

        [Fact]
        public void ADeviceInformingTheTestAddressHasItsParametersTested()
        {
            string mac = "0c17" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var device = new Cpe(_app.Url, mac, WebApp.Admin, BelsaRix.Utils.Encrypt.MD5_16(WebApp.Admin), "/en-US/Acs/Test?type=AcsParameterTest");
            device.Inform("1 BOOT");
            const string name = ProvisioningCode;
            List<string> written = KeepParameter(device, name, "InternetGatewayDevice.", "<ParameterList><ParameterInfoStruct><Name>InternetGatewayDevice.DeviceInfo.</Name><Writable>0</Writable></ParameterInfoStruct>"
                + "<ParameterInfoStruct><Name>" + name + "</Name><Writable>1</Writable></ParameterInfoStruct></ParameterList>");
            Assert.Equal("test", written.LastOrDefault());   // the value the device is left with
            string report = System.IO.File.ReadAllText(System.IO.Path.Combine(WebApp.Root, "RENVIRA_FILES", "CpeParamTest", mac + ".xml"));
            Assert.Contains("<Name>" + name + "</Name>", report);
            Assert.DoesNotContain("<Name>InternetGatewayDevice.DeviceInfo.</Name>", report);
        }

        [Fact]
        public void AReprovisionSendsBackTheValuesTheDeviceReportedAtBoot()
        {
            const string name = ProvisioningCode;
            WithCodePage("Reprovisioned", client =>
            {
                Cpe device = NewDevice(_app.Url);
                device.Inform("1 BOOT");
                XDocument read = device.Post();   // the provisioned parameters, read once
                Assert.Equal(name, read.Descendants("string").Single().Value);
                device.EndSession(device.GetParameterValuesResponse(Cpe.Method(read).Item2, name, "site-7"));
                device.Heartbeat();
                WaitForHeartbeat(device.Mac);

                JObject answer = client.Post("/en-US/Acs/CpeReprovision", "cpeMacs[]", device.Mac);
                string key = (string)answer["StatusList"].Single()["Key"];
                device.Inform("6 CONNECTION REQUEST");
                XDocument set = device.Post();
                Assert.Equal(Tuple.Create("SetParameterValues", key), Cpe.Method(set));
                Assert.Equal("site-7", set.Descendants("Value").Single().Value);
                device.EndSession(device.SetParameterValuesResponse(key));
                Assert.Equal("Done", (string)Status(client, key)["StatusCode"]);
            });
        }

        [Fact]
        public void AFaultAnswerMarksTheTaskFailed()
        {
            var client = _app.SignIn();
            Cpe device = BootedDevice(_app.Url, out _);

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
            Cpe device = BootedDevice(_app.Url, out _);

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
    

        /// <summary>Runs a check on a booted door unit, its model (the device's ProductClass) set up as one that opens doors and has a camera.</summary>
        internal static void WithDoorUnit(WebApp app, Action<WebApp.Client, Cpe> check)
        {
            var client = app.SignIn();
            Assert.Equal(200, (int)client.Post("/en-US/Model/AddModel", "model", "{\"Model\":\"EGS\",\"SupportDoorOpen\":true,\"SupportVideo\":true}")["StatusCode"]);
            try
            {
                Cpe device = BootedDevice(app.Url, out _);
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
            WithDoorUnit(_app, (client, device) =>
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
        public void ADoorUnitsCameraAddressIsAskedForAndKept()
        {
            WithDoorUnit(_app, (client, device) =>
            {
                JObject answer = client.Post("/en-US/Acs/GetRtspAddr", "mac", device.Mac, "model", "EGS");
                string key = (string)JArray.Parse((string)answer["Message"])[0]["Key"];
                device.Inform("6 CONNECTION REQUEST");
                XDocument request = device.Post();
                Assert.Equal(Tuple.Create("GetParameterValues", key), Cpe.Method(request));
                const string name = "InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.IPCameraUrl";
                Assert.Equal(name, request.Descendants("string").Single().Value);
                device.EndSession(device.GetParameterValuesResponse(key, name, "rtsp://127.0.0.1:554/live/ch0"));
                Assert.Equal("Done", (string)Status(client, key)["StatusCode"]);
                Assert.Equal("rtsp://127.0.0.1:554/live/ch0", new CpeProxy().GetCpe(device.Mac).RtspUrl);
            });
        }

        [Fact]
        public void ACardSentToADoorUnitIsAddedThereAndBound()
        {
            WithDoorUnit(_app, (client, device) =>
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
                JObject held = JObject.Parse((string)client.Post("/en-US/Card/GetCards4Egs", "mac", device.Mac)["Message"]);
                Assert.Equal(new[] { cardId }, held["AdminCardIdList"].Select(c => (string)c));
                JObject units = client.Post("/en-US/Card/GetAccessEgsByPage", "start", "0", "cardId", cardId);
                Assert.Equal(new[] { device.Mac }, units["data"].Select(d => (string)d["Mac"]));
            });
        }
    

        [Fact]
        public void ACardRemovedFromADoorUnitIsDeletedAtItsPlaceInTheUnitsList()
        {
            WithDoorUnit(_app, (client, device) =>
            {
                JObject added = client.Post("/en-US/Card/AddAdminCard", "card", "{\"Name\":\"Keeper\",\"CardId\":\"K" + device.Mac + "\"}");
                string cardId = (string)JObject.Parse((string)added["Message"])["IdString"];
                new DOCProxy().AddDOCs(new System.Collections.Generic.List<DOCEntity> { new DOCEntity { Mac = device.Mac, OwnerId = new AccountProxy().GetAccount(WebApp.Admin).IdString,
                    AdminCardIdList = new System.Collections.Generic.List<string> { cardId } } });
                Assert.Equal(200, (int)client.Post("/en-US/Card/RemoveCardsFromEgs", "cardType", "CARD_ADMIN", "mac", device.Mac, "cardIds[]", cardId)["StatusCode"]);
                Assert.StartsWith("GET http://127.0.0.1:", device.Receive("GET http"));

                device.Inform("6 CONNECTION REQUEST");
                XDocument upload = device.Post();
                Tuple<string, string> method = Cpe.Method(upload);
                Assert.Equal("Upload", method.Item1);
                string url = upload.Descendants("URL").Single().Value;
                Assert.Contains("/en-US/File/FreeUploadCards?", url);
                Func<string, string, string> row = (name, id) => name + ",,,,,,,0,0,0," + id + ",Enable,2026-12-01 10:00:00\r\n";
                string list = "Name,Department,Position,Location,Number,Fwd Number,Access Code,Double Auth,Profile,Type,ID,Card State,Issue Time\r\n"
                    + row("Other", "X100") + row("Keeper", "K" + device.Mac) + row("Third", "X300");
                using (var http = new System.Net.Http.HttpClient())
                    Assert.True(http.PutAsync(_app.Url + new Uri(url).PathAndQuery, new System.Net.Http.StringContent(list)).Result.IsSuccessStatusCode);

                XDocument delete = device.Next(device.Answer(method.Item2, "UploadResponse", "<Status>0</Status><StartTime>2026-12-01T10:00:00</StartTime><CompleteTime>2026-12-01T10:00:01</CompleteTime>"));
                method = Cpe.Method(delete);
                Assert.Equal("DeleteObject", method.Item1);
                Assert.Equal("InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access.2.", delete.Descendants("ObjectName").Single().Value);
                Assert.Single(delete.Descendants("ParameterKey"));
                Assert.Empty(delete.Descendants("CommandKey"));
                device.EndSession(device.Answer(method.Item2, "DeleteObjectResponse", "<Status>0</Status>"));
                Assert.Empty(new DOCProxy().GetDOCByMac(device.Mac, true).AdminCardIdList);
            });
        }

        [Fact]
        public void CardsSyncedFromADoorUnitAreStoredAndBound()
        {
            WithDoorUnit(_app, (client, device) =>
            {
                Assert.Equal(200, (int)client.Post("/en-US/Card/SyncCardsFromEgs", "mac", device.Mac)["StatusCode"]);
                Assert.StartsWith("GET http://127.0.0.1:", device.Receive("GET http"));
                device.Inform("6 CONNECTION REQUEST");
                XDocument request = device.Post();
                Tuple<string, string> method = Cpe.Method(request);
                Assert.Equal("GetParameterValues", method.Item1);
                const string access = "InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access.";
                Assert.Equal(access, request.Descendants("string").Single().Value);
                device.EndSession(device.GetParameterValuesResponse(method.Item2, access + "1.ID", "S1" + device.Mac, access + "1.Name", "Ann",
                    access + "2.ID", "S2" + device.Mac, access + "2.Name", "Bob", access + "2.CardState", "1"));

                var cards = new global::MiraLin.Entity.Card.GenCardProxy(new AccountProxy().GetAccount(WebApp.Admin).IdString);
                var ann = cards.GetCardByCardId("S1" + device.Mac);
                var bob = cards.GetCardByCardId("S2" + device.Mac);
                Assert.Equal(Tuple.Create("Ann", "Bob", 1), Tuple.Create(ann.Name, bob.Name, bob.CardStatus));
                Assert.Equal(new[] { ann.IdString, bob.IdString }, new DOCProxy().GetDOCByMac(device.Mac, true).GenCardIdList);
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
            WithDoorUnit(_app, (client, device) =>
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
            WithDoorUnit(_app, (client, device) =>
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
