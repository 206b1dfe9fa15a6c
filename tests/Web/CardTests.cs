using System;
using System.Linq;
using MiraLin.Entity.Account;
using MiraLin.Entity.Card;
using MiraLin.Entity.Rule;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.MaintenanceTests;
using static Tests.Web.DeviceTests;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The card pages: administrator and user cards, their .xls imports, and card index relations.</summary>
    [Collection("web")]
    public class CardTests
    {
        private readonly WebApp _app;
        private readonly string _owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;

        public CardTests(WebApp app) { _app = app; }

        private static JObject Card(string cardId, string name, string[] locations, string userId = null, string idx = null)
        {
            return new JObject { ["CardId"] = cardId, ["CardIdx"] = idx, ["Name"] = name, ["UserId"] = userId, ["Department"] = "D", ["LocationIds"] = new JArray(locations) };
        }

        private byte[] Template(WebApp.Client client, string action)
        {
            return client.Http.GetAsync("/en-US/Card/" + action).Result.Content.ReadAsByteArrayAsync().Result;
        }

        [Fact]
        public void AdministratorCardsAreAddedChangedPagedAndDeleted()
        {
            var client = _app.SignIn();
            var address = AddAddress(client);
            string tag = Tag();
            string[] ids = new[] { "1", "2" }.Select(n => (string)Message(client.Post("/en-US/Card/AddAdminCard", "card", Card("A" + n + tag, "adm" + n, address.Item2, idx: n + tag).ToString()))["IdString"]).ToArray();
            Assert.Equal(500, (int)client.Post("/en-US/Card/AddAdminCard", "card", Card("A1" + tag, "x", address.Item2).ToString())["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Card/AddAdminCard", "card", Card("A3" + tag, "x", address.Item2, idx: "1" + tag).ToString())["StatusCode"]);

            Assert.Equal(200, (int)client.Post("/en-US/Card/UpdateAdminCard", "id", ids[1], "card", "{\"CardId\":\"A2" + tag + "\",\"Name\":\"boss\",\"CardStatus\":1}")["StatusCode"]);
            AdminCardEntity changed = new AdminCardProxy(_owner).GetCardById(ids[1]);
            Assert.Equal(new object[] { "boss", 1, "2" + tag }, new object[] { changed.Name, changed.CardStatus, changed.CardIdx });
            Assert.Equal(address.Item2, changed.LocationIds);

            var page = client.Post("/en-US/Card/GetAdminCardByPage", "start", "0", "search", tag);
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.Equal(new AdminCardProxy(_owner).GetCards().Count, (int)client.Post("/en-US/Card/GetAdminCardByPage", "start", "0")["recordsTotal"]);
            Assert.Equal(ids.OrderBy(i => i), client.Post("/en-US/Card/GetAdminCardByAddressId", "start", "0", "addrId", address.Item1)["data"].Select(c => (string)c["IdString"]).OrderBy(i => i));

            Assert.Equal(200, (int)client.Post("/en-US/Card/DeleteAdminCard", "ids[]", string.Join(",", ids))["StatusCode"]);
            Assert.All(ids, id => Assert.Null(new AdminCardProxy(_owner).GetCardById(id)));
        }

        [Fact]
        public void UserCardsAreAddedChangedFoundAndDeletedAndTimedCardsBecomeRules()
        {
            var client = _app.SignIn();
            var address = AddAddress(client);
            string tag = Tag();
            string user = (string)Message(client.Post("/en-US/User/AddUser", "username", "cu" + tag, "locationIds[]", string.Join(",", address.Item2)))["IdString"];
            string first = (string)Message(client.Post("/en-US/Card/AddGenCard", "card", Card("G1" + tag, "g1", address.Item2, user).ToString(), "TimeOffset", "0"))["IdString"];
            Assert.Equal(200, (int)client.Post("/en-US/Card/AddGenCards", "cards", new JArray(Card("G2" + tag, "g2", address.Item2, user), Card("G1" + tag, "again", address.Item2)).ToString())["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Card/AddGenCard", "card", Card("G2" + tag, "x", address.Item2).ToString(), "TimeOffset", "0")["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Card/AddGenCards", "cards", new JArray(Card("G2" + tag, "x", address.Item2)).ToString())["StatusCode"]);
            Assert.Equal("g1", new GenCardProxy(_owner).GetCardByCardId("G1" + tag).Name);

            Assert.Equal(200, (int)client.Post("/en-US/Card/UpdateGenCard", "id", first, "card", "{\"CardId\":\"G1" + tag + "\",\"Name\":\"front\",\"Number\":\"1001\"}")["StatusCode"]);
            GenCardEntity changed = new GenCardProxy(_owner).GetCardById(first);
            Assert.Equal(new[] { "front", "1001", user }, new[] { changed.Name, changed.Number, changed.UserId });

            Assert.Equal(2, Message(client.Post("/en-US/Card/GetGenCardsByUser", "userId", user)).Count());
            Assert.Equal(2, (int)client.Post("/en-US/Card/GetGenCardByAddressId", "start", "0", "addrId", address.Item1)["recordsTotal"]);
            Assert.Equal(2, (int)client.Post("/en-US/Card/GetGenCardByPage", "start", "0", "search", tag)["recordsTotal"]);
            Assert.Equal(new GenCardProxy(_owner).GetCards().Count, (int)client.Post("/en-US/Card/GetGenCardByPage", "start", "0")["recordsTotal"]);

            // a card with a validity period is added and removed later by two rules
            DateTime from = DateTime.Now.AddDays(10);
            string timed = (string)Message(client.Post("/en-US/Card/AddGenCard", "card", Card("G3" + tag, "guest", address.Item2).ToString(), "effective", "true",
                "startTime", from.ToString("yyyy-MM-dd HH:mm:ss"), "endTime", from.AddDays(2).ToString("yyyy-MM-dd HH:mm:ss"), "TimeOffset", "0"))["IdString"];
            var rules = new RuleProxy(_owner).GetAll().Where(r => r.Condition != null && r.Condition.Contains(timed)).ToList();
            Assert.Equal(new[] { "CardAdd", "CardDelete" }, rules.Select(r => r.RuleType).OrderBy(t => t));
            Assert.Equal(from.ToString("yyyy-MM-dd HH:mm:ss"), rules.Single(r => r.RuleType == "CardAdd").StartTime);

            Assert.Equal(200, (int)client.Post("/en-US/Card/DeleteGenCard", "ids[]", first + "," + timed)["StatusCode"]);
            Assert.Null(new GenCardProxy(_owner).GetCardById(first));
            Assert.Equal(new[] { "G2" + tag }, Message(client.Post("/en-US/Card/GetGenCardsByUser", "userId", user)).Select(c => (string)c["CardId"]));
        }

        [Fact]
        public void AnAgentPagesOnlyTheCardsOfItsAddresses()
        {
            var client = _app.SignIn();
            var granted = AddAddress(client);
            var hidden = AddAddress(client);
            string tag = Tag();
            foreach (var at in new[] { Tuple.Create("1", granted), Tuple.Create("2", granted), Tuple.Create("3", hidden) })
            {
                client.Post("/en-US/Card/AddGenCard", "card", Card("AG" + at.Item1 + tag, "g" + at.Item1, at.Item2.Item2).ToString(), "TimeOffset", "0");
                client.Post("/en-US/Card/AddAdminCard", "card", Card("AA" + at.Item1 + tag, "a" + at.Item1, at.Item2.Item2).ToString());
            }

            var agent = SignInAgent(_app, client, "agc" + tag, granted.Item1);
            foreach (string kind in new[] { "Gen", "Admin" })
            {
                var page = agent.Post("/en-US/Card/Get" + kind + "CardByPage", "start", "0", "order", "CardId", "orderType", "desc");
                Assert.Equal(2, (int)page["recordsTotal"]);
                Assert.Equal(new[] { "2", "1" }.Select(n => "A" + kind[0] + n + tag), page["data"].Select(c => (string)c["CardId"]));
                Assert.Equal(new[] { "A" + kind[0] + "2" + tag }, agent.Post("/en-US/Card/Get" + kind + "CardByPage", "start", "0", "search", "A" + kind[0] + "2" + tag)["data"].Select(c => (string)c["CardId"]));
            }
        }

        [Fact]
        public void CardsAreImportedFromTheTemplatesLeavingOutConflictingRows()
        {
            var client = _app.SignIn();
            var address = AddAddress(client);
            string tag = Tag(), locations = string.Join(",", address.Item2);
            client.Post("/en-US/Card/AddGenCard", "card", Card("GX" + tag, "old", address.Item2).ToString(), "TimeOffset", "0");

            byte[] gen = FillTemplate(Template(client, "DownloadGenCardTpl"),
                new[] { "GI1" + tag, "one", "D", "P", "L", "101", "", "", "", "1", "", "Enable" },
                new[] { "GI2" + tag, "two", "D", "P", "L", "102", "", "", "1", "", "", "Disable" },
                new[] { "GX" + tag, "conflict", "D", "P", "L", "103", "", "", "", "", "", "Enable" });
            Assert.Equal(302, (int)Upload(client, "/en-US/Card/ImportGenCards", "file", "gen.xls", gen, "locationIds", locations).StatusCode);
            var genCards = new GenCardProxy(_owner);
            Assert.Equal(new object[] { "one", "101", 1, 0 }, new object[] { genCards.GetCardByCardId("GI1" + tag).Name, genCards.GetCardByCardId("GI1" + tag).Number, genCards.GetCardByCardId("GI1" + tag).Profile, genCards.GetCardByCardId("GI1" + tag).CardStatus });
            Assert.Equal(1, genCards.GetCardByCardId("GI2" + tag).CardStatus);
            Assert.Equal(address.Item2, genCards.GetCardByCardId("GI2" + tag).LocationIds);
            Assert.Equal("old", genCards.GetCardsByCardIds(new System.Collections.Generic.List<string> { "GX" + tag }).Single().Name);

            byte[] adminTemplate = Template(client, "DownloadAdminCardTpl");
            byte[] admin = FillTemplate(adminTemplate,
                new[] { "AI1" + tag, "1" + tag, "one", "D", "P", "Enable" },
                new[] { "AI2" + tag, "2" + tag, "two", "D", "P", "Enable" },
                new[] { "AI1" + tag, "3" + tag, "twice", "D", "P", "Enable" },
                new[] { "", "4" + tag, "no id", "E1" + tag, "P", "Enable" },
                new[] { "", "5" + tag, "no id", "E2" + tag, "P", "Enable" });
            Assert.Equal(302, (int)Upload(client, "/en-US/Card/ImportAdminCards", "file", "ADMIN_CARD_TEMP.xls", admin, "locationIds", locations).StatusCode);
            Assert.Equal(adminTemplate, Template(client, "DownloadAdminCardTpl"));   // an upload named as the template leaves the template as it was
            var adminCards = new AdminCardProxy(_owner);
            Assert.Equal("2" + tag, adminCards.GetCardByCardId("AI2" + tag).CardIdx);
            Assert.Equal("twice", adminCards.GetCardByCardId("AI1" + tag).Name);   // of two rows with one card id the last stays
            Assert.All(new[] { "4", "5" }, idx => Assert.NotNull(adminCards.GetCardByCardIdx(idx + tag)));   // rows with no card id differ by department
            Assert.Equal(302, (int)Upload(client, "/en-US/Card/ImportAdminCards", "file", "admin.txt", admin, "locationIds", locations).StatusCode);
        }

        [Fact]
        public void CardRelationsAreUploadedListedAppliedAndDeleted()
        {
            var client = _app.SignIn();
            var address = AddAddress(client);
            string tag = new Random().Next(1000000, 9999999).ToString();
            client.Post("/en-US/Card/CearCardRels");
            client.Post("/en-US/Card/AddGenCard", "card", Card("1" + tag, "r", address.Item2).ToString(), "TimeOffset", "0");
            byte[] relations = FillTemplate(Template(client, "GetCardRelTemp"), new[] { "11", "1" + tag }, new[] { "12", "2" + tag }, new[] { "11", "3" + tag });
            Assert.Equal(302, (int)Upload(client, "/en-US/Card/CardRelateUpload", "file", "rel.xls", relations, "returnPage", "GenCard").StatusCode);

            var page = client.Post("/en-US/Card/GetCardRels", "start", "0");
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.Equal(new[] { "1", "2" }.Select(c => c + tag), page["data"].Select(r => (string)r["CardId"]).OrderBy(c => c));
            Assert.Equal("11", new GenCardProxy(_owner).GetCardByCardId("1" + tag).CardIdx);
            Assert.Equal("2" + tag, (string)Message(client.Post("/en-US/Card/GetCardRel", "cardIdx", "12"))["CardId"]);
            Assert.Equal(500, (int)client.Post("/en-US/Card/GetCardRel", "cardId", "3" + tag)["StatusCode"]);

            // a card added later takes its index from the relation
            client.Post("/en-US/Card/AddAdminCard", "card", Card("2" + tag, "a", address.Item2).ToString());
            Assert.Equal("12", new AdminCardProxy(_owner).GetCardByCardId("2" + tag).CardIdx);

            string id = (string)Message(client.Post("/en-US/Card/GetCardRel", "cardId", "1" + tag))["IdString"];
            Assert.Equal(200, (int)client.Post("/en-US/Card/DeleteCardRels", "ids[]", id)["StatusCode"]);
            Assert.Equal(1, (int)client.Post("/en-US/Card/GetCardRels", "start", "0")["recordsTotal"]);
            Assert.Equal(200, (int)client.Post("/en-US/Card/CearCardRels")["StatusCode"]);
            Assert.Null(client.Post("/en-US/Card/GetCardRels", "start", "0")["data"] as JArray);
        }
    }
}
