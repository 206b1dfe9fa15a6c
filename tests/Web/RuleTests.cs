using System;
using System.Linq;
using System.Threading;
using MiraLin.Entity.Account;
using MiraLin.Entity.Rule;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Rules page: rules set, changed, paged and deleted, and the log of a rule that ran.</summary>
    [Collection("web")]
    public class RuleTests
    {
        private const string Format = "yyyy-MM-dd HH:mm:ss";
        private readonly WebApp _app;
        private readonly string _owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;

        public RuleTests(WebApp app) { _app = app; }

        internal static string RebootModel(string model)
        {
            return new JObject { ["ActionName"] = "RebootByModel", ["TargetCondition"] = new JObject { ["Model"] = model }.ToString() }.ToString();
        }

        internal static JObject Set(WebApp.Client client, string action, string condition, DateTime start, DateTime end, string offset = "0", string id = null)
        {
            return client.Post("/en-US/Rule/" + action, new[] { "RuleType", "Reboot", "RuleTypeStr", "Reboot", "ExecMode", "Sync", "StartTime", start.ToString(Format),
                "EndTime", end.ToString(Format), "Condition", condition, "TimeOffset", offset, "Id", id ?? "" });
        }

        [Fact]
        public void RulesAreSetPagedChangedAndDeleted()
        {
            var client = _app.SignIn();
            DateTime start = new DateTime(2090, 1, 1).AddMinutes(new Random().Next(500000));
            string search = start.ToString("yyyy-MM-dd HH:mm");
            string[] ids = new[] { "M1", "M2" }.Select(m => (string)Message(Set(client, "SetRule", RebootModel(m), start, start.AddDays(1)))["IdString"]).ToArray();
            Assert.Equal(400, (int)Set(client, "SetRule", "", start, start)["StatusCode"]);
            Assert.Equal(400, (int)Set(client, "SetRule", "{\"ActionName\":\"NoSuchAction\"}", start, start)["StatusCode"]);
            Assert.Equal(400, (int)Set(client, "SetRule", "{\"ActionName\":\"RebootByAddress\",\"TargetCondition\":\"{}\"}", start, start)["StatusCode"]);
            Assert.Equal(400, (int)client.Post("/en-US/Rule/SetRule", "RuleType", "Reboot", "ExecMode", "Sync", "StartTime", "", "EndTime", "0", "Condition", RebootModel("M1"), "TimeOffset", "0")["StatusCode"]);

            var page = client.Post("/en-US/Rule/GetRuleByPage", "start", "0", "search", search);
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.Equal(ids.OrderBy(i => i), page["data"].Select(r => (string)r["IdString"]).OrderBy(i => i));
            Assert.Equal(new RuleProxy(_owner).GetAll().Count, (int)client.Post("/en-US/Rule/GetRuleByPage", "start", "0")["recordsTotal"]);

            // a rule set in a browser eight hours ahead of UTC runs at the server's matching time
            Assert.Equal(200, (int)Set(client, "UpdateRule", RebootModel("M3"), start, start.AddDays(2), "-480", ids[1])["StatusCode"]);
            RuleEntity changed = new RuleProxy(_owner).GetRuleById(ids[1]);
            Assert.Equal(new[] { start.AddDays(2).ToString(Format), RebootModel("M3") }, new[] { changed.EndTime, changed.Condition });
            Assert.Equal(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(start.AddHours(-8), DateTimeKind.Utc), TimeZoneInfo.Local).ToString(Format), changed.StartTimeGMT);
            Assert.Equal(400, (int)Set(client, "UpdateRule", "", start, start, "0", ids[1])["StatusCode"]);
            Assert.Equal(400, (int)Set(client, "UpdateRule", RebootModel("M3"), start, start, "0", "000000000000000000000000")["StatusCode"]);

            Assert.Equal(400, (int)client.Post("/en-US/Rule/DeleteRules")["StatusCode"]);   // none chosen
            Assert.Equal(200, (int)client.Post("/en-US/Rule/DeleteRules", "ruleIds[]", string.Join(",", ids))["StatusCode"]);
            Assert.All(ids, id => Assert.Null(new RuleProxy(_owner).GetRuleById(id)));
        }

        [Fact]
        public void ARuleThatRanHasItsLog()
        {
            var client = _app.SignIn();
            string model = "RL" + Tag();
            string[] macs = AddDevices(client, model, 2);
            string id = (string)Message(Set(client, "SetRule", RebootModel(model), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(10)))["IdString"];
            JObject log = null;
            for (DateTime until = DateTime.Now.AddSeconds(20); DateTime.Now < until && (int)(log = client.Post("/en-US/Rule/GetRuleLog", "ruleId", id))["StatusCode"] != 200; Thread.Sleep(500)) { }
            Assert.Equal(200, (int)log["StatusCode"]);
            JToken entry = Message(log);
            Assert.Equal(id, (string)entry["RuleId"]);
            Assert.Equal(macs.OrderBy(m => m), entry["UnExecDeviceList"].Select(m => (string)m).OrderBy(m => m));
            Assert.Equal(400, (int)client.Post("/en-US/Rule/GetRuleLog", "ruleId", "")["StatusCode"]);
            client.Post("/en-US/Rule/DeleteRules", "ruleIds[]", id);
            // ServerTests waits for the account's first rule log
            for (RuleLogEntity left; (left = new RuleLogProxy(_owner).GetRuleLogByRuleId(id)) != null; )
                new RuleLogProxy(_owner).DeleteRuleLogs(new System.Collections.Generic.List<string> { left.IdString });
        }
    }
}
