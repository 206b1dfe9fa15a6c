using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Entity.Account;
using MiraLin.Entity.Card;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Faults page: failed card tasks and the translations of device and task errors.</summary>
    [Collection("web")]
    public class FaultTests
    {
        private readonly WebApp _app;
        private readonly string _owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;

        public FaultTests(WebApp app) { _app = app; }

        [Fact]
        public void FailedCardTasksArePagedSearchedAndDeleted()
        {
            var client = _app.SignIn();
            string mac = "0c18" + Tag();
            var proxy = new CardPendingTaskProxy();
            // as a door unit's failed card task leaves them (AcsServer/Task/Card)
            proxy.AddCardPendingTasks(new[] { "AssignCardsToEgses", "RemoveCardFromEgs" }.Select(m => new CardPendingTaskEntity { OwnerId = _owner, Owner = WebApp.Admin, Mac = mac,
                Method = m, Action = "HM_ACT_" + m, CardType = "CARD_ADMIN", CardIdList = new List<string> { "c1" }, CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }).ToList());

            var page = client.Post("/en-US/Fault/GetFaultByPage", "start", "0", "search", mac);
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.Equal(mac, (string)page["data"][0]["Mac"]);
            Assert.Equal(proxy.GetPendingTasks(_owner, 0, null, null, out long total).Count, (int)client.Post("/en-US/Fault/GetFaultByPage", "start", "0")["recordsTotal"]);

            string[] ids = page["data"].Select(t => (string)t["IdString"]).ToArray();
            Assert.Equal(200, (int)client.Post("/en-US/Fault/DeleteFaults", "faultIds[]", string.Join(",", ids))["StatusCode"]);
            Assert.All(ids, id => Assert.Null(proxy.GetCardPendingTaskById(id)));
            Assert.Null(client.Post("/en-US/Fault/GetFaultByPage", "start", "0", "search", mac)["data"] as JArray);
        }

        [Fact]
        public void ErrorTranslationsAreStoredChangedAndDeleted()
        {
            var client = _app.SignIn();
            string tag = Tag();
            foreach (string type in new[] { "TR069", "Task" })
            {
                Assert.Equal(200, (int)client.Post("/en-US/Fault/StoreTranslate", "type", type, "faultCode", "9002", "faultString", "Internal error " + tag, "translateString", "ERR_A" + tag)["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Fault/StoreTranslate", "type", type, "faultCode", "9003", "faultString", "Invalid arguments " + tag, "translateString", "ERR_B" + tag)["StatusCode"]);
                Assert.Equal(200, (int)client.Post("/en-US/Fault/StoreTranslate", "type", type, "faultCode", "9002", "faultString", "Internal error " + tag, "translateString", "ERR_C" + tag)["StatusCode"]);
                Assert.Equal(400, (int)client.Post("/en-US/Fault/StoreTranslate", "type", type, "faultCode", "9004", "faultString", "", "translateString", "ERR_D" + tag)["StatusCode"]);

                var mine = Message(client.Post("/en-US/Fault/GetTranslates", "type", type)).Where(r => ((string)r["FaultString"]).EndsWith(tag)).ToList();
                Assert.Equal(new[] { "9002=ERR_C", "9003=ERR_B" }, mine.Select(r => r["FaultCode"] + "=" + ((string)r["TranslateString"]).Replace(tag, "")).OrderBy(r => r));

                Assert.Equal(200, (int)client.Post("/en-US/Fault/DeleteTranslates", "type", type, "items[]", "ERR_C" + tag + ",ERR_B" + tag)["StatusCode"]);
                JObject left = client.Post("/en-US/Fault/GetTranslates", "type", type);
                Assert.DoesNotContain(tag, (string)left["Message"] ?? "");
            }
            string file = System.IO.Path.Combine(WebApp.Root, "RENVIRA_FILES", "ErrorTranslate", "TaskError.xml");
            Assert.True(System.IO.File.Exists(file));
        }
    }
}
