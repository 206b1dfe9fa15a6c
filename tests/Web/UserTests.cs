using System.Linq;
using MiraLin.Entity.Account;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.User;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Users page: household users with their door units, phones and locations.</summary>
    [Collection("web")]
    public class UserTests
    {
        private readonly WebApp _app;

        public UserTests(WebApp app) { _app = app; }

        private static string AddUser(WebApp.Client client, string name, string[] locations, string egs = "", string phones = "")
        {
            var added = client.Post("/en-US/User/AddUser", "username", name, "phone", "200", "locationIds[]", string.Join(",", locations), "egsMacs[]", egs, "phoneMacs[]", phones);
            Assert.Equal(200, (int)added["StatusCode"]);
            return (string)Message(added)["IdString"];
        }

        [Fact]
        public void UsersAreAddedWithTheirDevicesChangedAndDeleted()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            var address = AddAddress(client);
            string[] egs = AddDevices(client, "EGS-T", 2), phones = AddDevices(client, "SIP-T", 2);
            string tag = Tag();
            string first = AddUser(client, "ann" + tag, address.Item2, egs[0], phones[0]);
            string second = AddUser(client, "bob" + tag, address.Item2, egs[1], phones[1]);
            Assert.Equal(400, (int)client.Post("/en-US/User/AddUser", "username", "ann" + tag, "locationIds[]", string.Join(",", address.Item2))["StatusCode"]);
            Assert.Equal(400, (int)client.Post("/en-US/User/AddUser", "username", "cid" + tag)["StatusCode"]);

            var users = new UserProxy(owner);
            Assert.Equal(new[] { egs[0] }, users.GetUserById(first).EgsMacList);
            Assert.Equal(address.Item2, users.GetUserById(second).LocationIds);
            Assert.All(egs.Concat(phones), mac => Assert.True(new DeviceProxy().GetDeviceByMac(mac).Binded));
            DOAEntity doa = new DOAProxy().GetDOAByUserId(second);
            Assert.Equal(egs.OrderBy(m => m), doa.EgsMacList.OrderBy(m => m));
            Assert.Equal(new[] { first, second }.OrderBy(i => i), Message(client.Post("/en-US/User/GetUsersInAddress", "addrId", address.Item1)).Select(u => (string)u["IdString"]).OrderBy(i => i));

            Assert.Equal(200, (int)client.Post("/en-US/User/UpdateUser", "userId", second, "username", "bea" + tag, "phone", "300", "egsMacs[]", egs[0] + "," + egs[1], "phoneMacs[]", "")["StatusCode"]);
            UserEntity changed = users.GetUserById(second);
            Assert.Equal(new object[] { "bea" + tag, "300", 2, 0 }, new object[] { changed.UserName, changed.Phone, changed.EgsMacList.Count, changed.PhoneMacList.Count });
            Assert.Empty(new DOAProxy().GetDOAByUserId(second).PhoneMacList);
            Assert.Equal(400, (int)client.Post("/en-US/User/UpdateUser", "userId", "000000000000000000000000", "username", "x")["StatusCode"]);

            client.Post("/en-US/Card/AddGenCard", "card", new JObject { ["CardId"] = "U" + tag, ["UserId"] = first, ["LocationIds"] = new JArray(address.Item2) }.ToString(), "TimeOffset", "0");
            Assert.Equal(200, (int)client.Post("/en-US/User/DeleteUsers", "ids[]", first + "," + second)["StatusCode"]);
            Assert.Null(users.GetUserById(first));
            Assert.Null(users.GetUserById(second));
            Assert.Null(new GenCardProxy(owner).GetCardByCardId("U" + tag));
            Assert.Equal(400, (int)client.Post("/en-US/User/DeleteUsers")["StatusCode"]);
        }

        [Fact]
        public void UsersArePagedAndSearchedAndAnAgentPagesOnlyItsAddresses()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            var granted = AddAddress(client);
            var hidden = AddAddress(client);
            string tag = Tag();
            string[] ids = { AddUser(client, "pa" + tag, granted.Item2), AddUser(client, "pb" + tag, granted.Item2), AddUser(client, "pc" + tag, hidden.Item2) };

            var page = client.Post("/en-US/User/GetUserByPage", "start", "0");
            Assert.Equal(new UserProxy(owner).GetUsers().Count, (int)page["recordsTotal"]);
            var found = client.Post("/en-US/User/GetUserByPage", "start", "0", "search", tag, "order", "UserName", "orderType", "desc");
            Assert.Equal(3, (int)found["recordsTotal"]);
            Assert.Equal(new[] { "pc", "pb", "pa" }.Select(n => n + tag), found["data"].Select(u => (string)u["UserName"]));

            var agent = SignInAgent(_app, client, "agu" + tag, granted.Item1);
            var agentPage = agent.Post("/en-US/User/GetUserByPage", "start", "0", "order", "UserName", "orderType", "asc");
            Assert.Equal(2, (int)agentPage["recordsTotal"]);
            Assert.Equal(new[] { ids[0], ids[1] }, agentPage["data"].Select(u => (string)u["IdString"]));
            Assert.Equal(new[] { ids[1] }, agent.Post("/en-US/User/GetUserByPage", "start", "0", "search", "pb" + tag)["data"].Select(u => (string)u["IdString"]));

            // the search text is matched as typed, so brackets are no pattern
            AddUser(client, "pd" + tag + " (3)", granted.Item2);
            Assert.Equal(new[] { "pd" + tag + " (3)" }, client.Post("/en-US/User/GetUserByPage", "start", "0", "search", "d" + tag + " (3)")["data"].Select(u => (string)u["UserName"]));
        }
    }
}
