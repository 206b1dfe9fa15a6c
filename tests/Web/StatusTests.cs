using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using MiraLin.Entity.Account;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Card;
using MiraLin.Entity.Log;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.MaintenanceTests;
using static Tests.Web.DeviceTests;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>Task and TR-069 status lists and event streams (Sse), and import transactions.</summary>
    [Collection("web")]
    public class StatusTests
    {
        private readonly WebApp _app;
        private readonly string _owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;

        public StatusTests(WebApp app) { _app = app; }

        private static JObject Stream(WebApp.Client client, string path)
        {
            HttpResponseMessage answer = client.Http.GetAsync(path).Result;
            Assert.Equal("text/event-stream", answer.Content.Headers.ContentType.MediaType);
            return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Tr069StatusesAreListedAndTheirPendingMethodsRemoved()
        {
            var client = _app.SignIn();
            Cpe device = AcsTests.BootedDevice(_app.Url, out _, "0c19");
            string body = "{\"AcsRequestBeanList\":[{\"Mac\":\"" + device.Mac + "\",\"IsDetail\":true,\"AcsMethods\":[{\"Method\":\"Reboot\",\"Params\":\"\"},{\"Method\":\"FactoryReset\",\"Params\":\"\"}]}]}";
            string[] keys = JObject.Parse(client.Http.PostAsync("/en-US/Acs/AcsRequest", new StringContent(body)).Result.Content.ReadAsStringAsync().Result)["StatusList"].Select(s => (string)s["Key"]).ToArray();
            Assert.Equal(2, keys.Length);

            JArray listed = JArray.Parse((string)client.Post("/en-US/Sse/GetTR069Statuses", "skip", "0")["Message"]);
            var mine = listed.Where(s => keys.Contains((string)s["Status"]["Key"])).ToList();
            Assert.Equal(2, mine.Count);
            string[] ids = keys.Select(k => (string)mine.Single(s => (string)s["Status"]["Key"] == k)["Id"]).ToArray();
            Assert.Equal(keys.OrderBy(k => k), client.Post("/en-US/Sse/GetTR069StatusByIds", "tr069Ids[]", string.Join(",", ids))["data"].Select(s => (string)s["Status"]["Key"]).OrderBy(k => k));
            Assert.Equal("Processing", (string)Stream(client, "/en-US/Sse/GetTr069Status?Key=" + keys[0])["StatusCode"]);

            Assert.Equal(200, (int)client.Post("/en-US/Sse/RemovePendingTR069", "key", keys[0])["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Sse/RemovePendingTR069", "key", "none")["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Sse/RemoveTR069Status", "id", ids[1])["StatusCode"]);
            Assert.Null(new TR069StatusProxy().GetStatus(ids[1]));
            Assert.Equal(400, (int)client.Post("/en-US/Sse/RemoveTR069Status", "id", "")["StatusCode"]);

            // the device is sent neither method when it next calls
            device.Inform("6 CONNECTION REQUEST");
            var next = device.Post();
            Assert.True(next == null || !keys.Contains(Cpe.Method(next).Item2));
        }

        [Fact]
        public void TaskStatusesAreListedFollowedAndRemoved()
        {
            AcsTests.WithDoorUnit(_app, TaskStatusesOfADoorUnit);
        }

        private void TaskStatusesOfADoorUnit(WebApp.Client client, Cpe device)
        {
            string card = "9" + new Random().Next(1000000, 9999999);
            client.Post("/en-US/Card/AddAdminCard", "card", "{\"CardId\":\"" + card + "\",\"Name\":\"t\"}");
            var started = client.Post("/en-US/Card/AddCards2Egses", "cardType", "CARD_ADMIN", "macs[]", device.Mac, "cardIds[]", new AdminCardProxy(_owner).GetCardByCardId(card).IdString);
            Assert.Equal(200, (int)started["StatusCode"]);
            string key = (string)Message(started)["Key"];

            JArray listed = JArray.Parse((string)client.Post("/en-US/Sse/GetTaskStatuses", "skip", "0")["Message"]);
            JToken entry = listed.Single(s => (string)s["Status"]["Key"] == key);
            string id = (string)entry["Id"];
            Assert.Equal(new[] { key }, Message(client.Post("/en-US/Sse/GeTaskStatusByIds", "taskIds[]", id)).Select(s => (string)s["Status"]["Key"]));
            Assert.Equal("Processing", (string)Stream(client, "/en-US/Sse/GetTaskStatus?Key=" + key)["StatusCode"]);

            Assert.Equal(200, (int)client.Post("/en-US/Sse/RemovePendingTask", "key", key)["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Sse/RemovePendingTask", "key", key)["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Sse/RemoveTaskStatus", "id", id)["StatusCode"]);
            Assert.Null(new TaskStatusProxy().GetStatus(id));
            Assert.Equal(500, (int)client.Post("/en-US/Sse/GeTaskStatusByIds", "taskIds[]", id)["StatusCode"]);
        }

        [Fact]
        public void AnUpgradesProgressIsStreamed()
        {
            var client = _app.SignIn();
            string request = "req" + Tag();
            new DownloadLogProxy(_owner).AddDownloadLogs(new List<DownloadLogEntity> { new DownloadLogEntity { OwnerId = _owner, RequestId = request, Mac = "0c1900000001", Result = "DV_UPG_DONE", CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } });
            Assert.Equal("DV_UPG_DONE", (string)Stream(client, "/en-US/Sse/GetProcessStatus?Key=" + request)["Result"]);
            JObject unknown = Stream(client, "/en-US/Sse/GetProcessStatus?Key=none");
            Assert.Equal("none", (string)unknown["RequestId"]);
            Assert.Null((string)unknown["Result"]);
        }

        [Fact]
        public void ImportTransactionsAreListedFollowedAndDeleted()
        {
            var client = _app.SignIn();
            var address = AddAddress(client);
            string tag = Tag();
            client.Post("/en-US/Card/AddAdminCard", "card", "{\"CardId\":\"TX" + tag + "\",\"Name\":\"old\"}");
            byte[] cards = FillTemplate(client.Http.GetAsync("/en-US/Card/DownloadAdminCardTpl").Result.Content.ReadAsByteArrayAsync().Result,
                new[] { "TY" + tag, "", "new", "D", "P", "Enable" }, new[] { "TX" + tag, "", "again", "D", "P", "Enable" });
            Upload(client, "/en-US/Card/ImportAdminCards", "file", "cards.xls", cards, "locationIds", string.Join(",", address.Item2));

            JToken transaction = Message(client.Post("/en-US/Transaction/GetTransactions")).Single(t => ((string)t["InvalidData"] ?? "").Contains("TX" + tag));
            Assert.Equal((int)BelsaRix.Controllers.HdlDataType.ADMIN_CARD, (int)transaction["DataType"]);
            Assert.Equal(new AdminCardProxy(_owner).CountCards(null), (long)transaction["CurrectCount"]);
            Assert.Equal(new AdminCardProxy(_owner).CountCards(null) + 1, (long)transaction["Amount"]);
            string tid = (string)transaction["TId"];
            Assert.Equal(tid, (string)Stream(client, "/en-US/Transaction/GetTransactionStatus?Key=" + tid)["TId"]);

            Assert.Equal(200, (int)client.Post("/en-US/Transaction/DeleteTransaction", "tid", tid)["StatusCode"]);
            Assert.DoesNotContain(tid, (string)client.Post("/en-US/Transaction/GetTransactions")["Message"] ?? "");
            Assert.Equal("", client.Http.GetAsync("/en-US/Transaction/GetTransactionStatus?Key=" + tid).Result.Content.ReadAsStringAsync().Result);
        }
    }
}
