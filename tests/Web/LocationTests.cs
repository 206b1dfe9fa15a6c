using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Entity.Account;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity.User;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Web
{
    /// <summary>The Location pages: the location tree, addresses, their devices (DOA, AOD) and agent permissions (POA).</summary>
    [Collection("web")]
    public class LocationTests
    {
        private readonly WebApp _app;

        public LocationTests(WebApp app) { _app = app; }

        internal static JToken Message(JObject response) { return JToken.Parse((string)response["Message"]); }

        internal static string Tag() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>Adds the names under the parent ("" for the top) and answers their ids by name.</summary>
        internal static Dictionary<string, string> AddLocations(WebApp.Client client, string parentId, params string[] names)
        {
            var added = client.Post("/en-US/Location/AddLocations", "parentId", parentId, "locations[]", string.Join(",", names));
            Assert.Equal(200, (int)added["StatusCode"]);
            return Message(added).ToDictionary(l => (string)l["Location"], l => (string)l["IdString"]);
        }

        /// <summary>A new address of two levels (a top location and one under it); answers the address and its location ids.</summary>
        internal static Tuple<string, string[]> AddAddress(WebApp.Client client, string top = null)
        {
            string tag = Tag();
            string topId = top ?? AddLocations(client, "", "B" + tag).Values.Single();
            string roomId = AddLocations(client, topId, "R" + tag).Values.Single();
            var ids = new[] { topId, roomId };
            var address = client.Post("/en-US/Location/AddAddress", "parentId", topId, "locationIds[]", string.Join(",", ids));
            Assert.Equal(200, (int)address["StatusCode"]);
            return Tuple.Create((string)Message(address)["IdString"], ids);
        }

        internal static string[] AddDevices(WebApp.Client client, string model, int count)
        {
            string tag = Tag().Substring(0, 6);
            string[] macs = Enumerable.Range(0, count).Select(i => "0c11" + tag + i.ToString("x2")).ToArray();
            Assert.Equal(200, (int)client.Post("/en-US/Cpe/AddDevices", "model", model, "macs[]", string.Join(",", macs))["StatusCode"]);
            return macs;
        }

        /// <summary>Adds an agent account (password "secret7") allowed the address, and signs it in.</summary>
        internal static WebApp.Client SignInAgent(WebApp app, WebApp.Client client, string name, string addressId)
        {
            client.Post("/en-US/AccMgmt/AddSubAccount", "account", new JObject { ["Username"] = name, ["Password"] = "secret7", ["Email"] = name + "@example.com" }.ToString(), "roleId", "AGENT");
            client.Post("/en-US/Location/AddPOAs", "poas", new JArray(new JObject { ["AgentId"] = new AccountProxy().GetAccount(name).IdString, ["AddressIds"] = new JArray(addressId) }).ToString());
            return app.SignIn(name, "secret7");
        }

        [Fact]
        public void TheManagementPagesShowTheirForms()
        {
            var client = _app.SignIn();
            foreach (string page in new[] { "Location/LocationTemp", "Location/LocationDevice", "User/Users", "Cpe/Devices", "Model/Model", "Card/AdminCard", "Card/GenCard",
                "Provision/ProvisionTemp", "Rule/Rule", "Notify/Notify", "Remind/Remind", "EgsLog/EgsLog", "Alert/Alert", "Fault/Fault" })
            {
                var answer = client.Http.GetAsync("/en-US/" + page).Result;
                Assert.True(answer.IsSuccessStatusCode, page);
                Assert.Contains("action=\"/en-US/" + page.Split('/')[0] + "/", answer.Content.ReadAsStringAsync().Result);
            }
            // the door units, FDMP, task and transaction actions from the device page, the trace and SIP logs from the door log's
            string devices = client.Http.GetStringAsync("/en-US/Cpe/Devices").Result;
            foreach (string action in new[] { "Acs/OpenDoor", "Fdmp/FdmpDiscovery", "Sse/GetTaskStatuses", "Transaction/GetTransactions" })
                Assert.Contains("action=\"/en-US/" + action + "\"", devices);
            Assert.Contains("action=\"/en-US/TraceLog/GetSipLogByDate\"", client.Http.GetStringAsync("/en-US/EgsLog/EgsLog").Result);
        }

        [Fact]
        public void LocationTreeIsAddedListedRenamedAndDeleted()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            string tag = Tag();
            var tops = AddLocations(client, "", "North" + tag, "South" + tag, "North" + tag);
            Assert.Equal(2, tops.Count);
            Assert.Equal(400, (int)client.Post("/en-US/Location/AddLocations", "parentId", "", "locations[]", "North" + tag)["StatusCode"]);
            var rooms = AddLocations(client, tops["North" + tag], "N1", "N2");

            Assert.Equal(new[] { "N1", "N2" }, Message(client.Post("/en-US/Location/GetLocations", "parentId", tops["North" + tag])).Select(l => (string)l["Location"]).OrderBy(n => n));
            Assert.Superset(new HashSet<string>(tops.Values.Concat(rooms.Values)), new HashSet<string>(Message(client.Post("/en-US/Location/GetLocations")).Select(l => (string)l["IdString"])));
            Assert.Equal(2, Message(client.Post("/en-US/Location/GetLocationsById", "locationIds[]", string.Join(",", rooms.Values))).Count());

            client.Post("/en-US/Location/UpdateLocation", "id", rooms["N1"], "location", "N3");
            client.Post("/en-US/Location/UpdateLocation", "id", rooms["N2"], "location", "N3");   // a sibling's name stays unique
            var proxy = new LocationProxy(owner);
            Assert.Equal("N3", proxy.GetLocationById(rooms["N1"]).Location);
            Assert.Equal("N2", proxy.GetLocationById(rooms["N2"]).Location);

            // a location of an address stays; deleting a free one takes its subtree
            var address = AddAddress(client, tops["South" + tag]);
            Assert.Equal(500, (int)client.Post("/en-US/Location/DeleteLocation", "id", tops["South" + tag])["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Location/DeleteLocation", "id", tops["North" + tag])["StatusCode"]);
            Assert.Null(proxy.GetLocationById(tops["North" + tag]));
            Assert.Null(proxy.GetLocationById(rooms["N1"]));
            Assert.Equal(500, (int)client.Post("/en-US/Location/DeleteLocation", "id", tops["North" + tag])["StatusCode"]);
            Assert.NotNull(proxy.GetLocationById(address.Item2[1]));
        }

        [Fact]
        public void AddressesAreAddedFoundAndPaged()
        {
            var client = _app.SignIn();
            var first = AddAddress(client);
            var second = AddAddress(client);
            Assert.Equal(400, (int)client.Post("/en-US/Location/AddAddress", "parentId", first.Item2[0], "locationIds[]", string.Join(",", first.Item2))["StatusCode"]);
            Assert.Equal(first.Item2, Message(client.Post("/en-US/Location/GetAddressById", "addressId", first.Item1))["LocationIds"].Select(i => (string)i));

            string[] egs = AddDevices(client, "EGS-T", 2), phones = AddDevices(client, "SIP-T", 1);
            Assert.Equal(200, (int)client.Post("/en-US/Cpe/AddDevices2Address", "type", "EGS", "locationIds[]", string.Join(",", first.Item2), "macs[]", string.Join(",", egs))["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Cpe/AddDevices2Address", "type", "PHONE", "locationIds[]", string.Join(",", first.Item2), "macs[]", phones[0])["StatusCode"]);

            var page = client.Post("/en-US/Location/GetAddressesByPage", "start", "0");
            Assert.Equal(new AddressProxy(new AccountProxy().GetAccount(WebApp.Admin).IdString).GetAddresses().Count, (int)page["recordsTotal"]);
            JToken row = page["data"].Single(a => (string)a["IdString"] == first.Item1);
            Assert.Equal(2, (int)row["EgsCount"]);
            Assert.Equal(1, (int)row["PhoneCount"]);
            Assert.Equal(0, (int)page["data"].Single(a => (string)a["IdString"] == second.Item1)["EgsCount"]);

            JToken all = Message(client.Post("/en-US/Location/GetAddresses", "needDeviceInfo", "true"));
            Assert.Contains(first.Item2[1], new LocationProxy(new AccountProxy().GetAccount(WebApp.Admin).IdString).GetLocations().Select(l => l.IdString));
            JToken listed = all.Single(a => (string)a["IdString"] == first.Item1);
            Assert.StartsWith("B", (string)listed["Address"]);
            Assert.Equal(3, (int)listed["EgsCount"] + (int)listed["PhoneCount"]);

            Assert.Equal(egs.Concat(phones).OrderBy(m => m), Message(client.Post("/en-US/Location/GetDevicesInAddress", "locationIds[]", string.Join(",", first.Item2))).Select(d => (string)d["Mac"]).OrderBy(m => m));
            var inAddress = client.Post("/en-US/Location/GetDeviceInAddressByPage", "start", "0", "addressId", first.Item1, "deviceType", "EGS");
            Assert.Equal(2, (int)inAddress["recordsTotal"]);
            Assert.Equal(egs.OrderBy(m => m), inAddress["data"].Select(d => (string)d["Mac"]).OrderBy(m => m));
        }

        [Fact]
        public void DeviceGroupsOfAnAddressAreAddedAndChanged()
        {
            var client = _app.SignIn();
            var address = AddAddress(client);
            string[] egs = AddDevices(client, "EGS-T", 3);
            Assert.Equal(200, (int)client.Post("/en-US/Location/AddAOD", "addressId", address.Item1, "deviceType", "EGS", "macType", "MESSY", "macs[]", egs[0] + "," + egs[1])["StatusCode"]);
            JToken aod = Message(client.Post("/en-US/Location/GetAOD", "addressId", address.Item1, "deviceType", "EGS"));
            Assert.Equal(new[] { egs[0], egs[1] }, aod["Macs"].Select(m => (string)m));
            Assert.Equal(400, (int)client.Post("/en-US/Location/GetAOD", "addressId", address.Item1, "deviceType", "PHONE")["StatusCode"]);
            Assert.Equal(new[] { egs[0], egs[1] }, Message(client.Post("/en-US/Location/GetAddressOfDevice", "addressId", address.Item1)).Select(d => (string)d["Mac"]).OrderBy(m => m));

            client.Post("/en-US/Location/UpdateAOD", "aodId", (string)aod["IdString"], "addressId", address.Item1, "deviceType", "EGS", "macType", "MESSY", "macs[]", egs[2]);
            var stored = new AODProxy(new AccountProxy().GetAccount(WebApp.Admin).IdString).GetAODs(address.Item1);
            Assert.Equal(new[] { egs[2] }, stored.Single().Macs);
        }

        [Fact]
        public void DeletingAnAddressUnbindsItsUsersCardsAndDevices()
        {
            var client = _app.SignIn();
            string owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            var address = AddAddress(client);
            var other = AddAddress(client);
            string locations = string.Join(",", address.Item2);
            string[] egs = AddDevices(client, "EGS-T", 2);
            client.Post("/en-US/Cpe/AddDevices2Address", "type", "EGS", "locationIds[]", locations, "macs[]", string.Join(",", egs));
            client.Post("/en-US/Location/AddAOD", "addressId", address.Item1, "deviceType", "EGS", "macType", "MESSY", "macs[]", egs[0]);
            string tag = Tag();
            string[] users = new[] { "u1", "u2" }.Select(n => (string)Message(client.Post("/en-US/User/AddUser", "username", n + tag, "phone", "100", "locationIds[]", n == "u1" ? locations : string.Join(",", other.Item2)))["IdString"]).ToArray();
            string gen = (string)Message(client.Post("/en-US/Card/AddGenCard", "card", new JObject { ["CardId"] = "G" + tag, ["Name"] = "g", ["UserId"] = users[0], ["LocationIds"] = new JArray(address.Item2) }.ToString(), "TimeOffset", "0"))["IdString"];
            string admin = (string)Message(client.Post("/en-US/Card/AddAdminCard", "card", new JObject { ["CardId"] = "A" + tag, ["Name"] = "a", ["LocationIds"] = new JArray(address.Item2) }.ToString()))["IdString"];

            Assert.Equal(200, (int)client.Post("/en-US/Location/DeleteAddress", "id", address.Item1)["StatusCode"]);
            Assert.Null(new AddressProxy(owner).GetAddressById(address.Item1));
            Assert.Empty(new UserProxy(owner).GetUserById(users[0]).LocationIds);
            Assert.Equal(other.Item2, new UserProxy(owner).GetUserById(users[1]).LocationIds);
            Assert.Empty(new GenCardProxy(owner).GetCardById(gen).LocationIds);
            Assert.Empty(new AdminCardProxy(owner).GetCardById(admin).LocationIds);
            Assert.Null(new DOAProxy().GetDOAByLocationIds(owner, new LinkedList<string>(address.Item2)));
            Assert.Empty(new AODProxy(owner).GetAODs(address.Item1) ?? new List<AODEntity>());
            Assert.All(egs, mac => Assert.False(new DeviceProxy().GetDeviceByMac(mac).Binded));
            Assert.Equal(500, (int)client.Post("/en-US/Location/DeleteAddress", "id", address.Item1)["StatusCode"]);
        }

        [Fact]
        public void AnAgentSeesAndExtendsOnlyItsGrantedAddresses()
        {
            var client = _app.SignIn();
            string tag = Tag();
            var granted = AddAddress(client);
            var second = AddAddress(client);
            var hidden = AddAddress(client);
            client.Post("/en-US/AccMgmt/AddSubAccount", "account", new JObject { ["Username"] = "agent" + tag, ["Password"] = "secret7", ["Email"] = "agent" + tag + "@example.com" }.ToString(), "roleId", "AGENT");
            string agentId = new AccountProxy().GetAccount("agent" + tag).IdString;

            Assert.Equal(500, (int)client.Post("/en-US/Location/GetPOAByAgentId", "agentId", agentId)["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Location/AddPOAs", "poas", "[]")["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Location/AddPOAs", "poas", new JArray(new JObject { ["AgentId"] = agentId, ["AddressIds"] = new JArray(granted.Item1) }).ToString())["StatusCode"]);
            Assert.Equal(new[] { granted.Item1 }, Message(client.Post("/en-US/Location/GetPOAByAgentId", "agentId", agentId))["AddressIds"].Select(a => (string)a));
            Assert.Equal(200, (int)client.Post("/en-US/Location/UpdatePOA", "agentId", agentId, "poa", new JObject { ["AddressIds"] = new JArray(granted.Item1, second.Item1) }.ToString())["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Location/UpdatePOA", "agentId", new AccountProxy().GetAccount(WebApp.Admin).IdString, "poa", "{\"AddressIds\":[]}")["StatusCode"]);

            var agent = _app.SignIn("agent" + tag, "secret7");
            var page = agent.Post("/en-US/Location/GetAddressesByPage", "start", "0");
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.Equal(new[] { granted.Item1, second.Item1 }.OrderBy(i => i), page["data"].Select(a => (string)a["IdString"]).OrderBy(i => i));
            Assert.Equal(2, Message(agent.Post("/en-US/Location/GetAddresses")).Count());
            Assert.Equal(200, (int)agent.Post("/en-US/Location/AddLocations", "parentId", granted.Item2[1], "locations[]", "Desk")["StatusCode"]);
            Assert.Equal(400, (int)agent.Post("/en-US/Location/AddLocations", "parentId", hidden.Item2[1], "locations[]", "Desk")["StatusCode"]);
        }
    }
}
