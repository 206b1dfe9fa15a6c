using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using MiraLin.Entity.Account;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using Xunit;

namespace Tests.Web
{
    /// <summary>The XML-RPC API on port 15000, called as an outside system calls it.</summary>
    [Collection("web")]
    public class RpcTests
    {
        private readonly WebApp _app;
        private static readonly string AdminHash = Hash(WebApp.Admin, WebApp.AdminPassword);

        public RpcTests(WebApp app) { _app = app; }

        private static string Hash(string user, string password)
        {
            return BelsaRix.Utils.Encrypt.MD5(BelsaRix.Utils.Encrypt.MD5(user) + BelsaRix.Utils.Encrypt.MD5(password));
        }

        private static string Param(object value)
        {
            if (value is string[])
                return "<value><array><data>" + string.Concat(((string[])value).Select(Param)) + "</data></array></value>";
            if (value is int)
                return "<value><int>" + value + "</int></value>";
            if (value is bool)
                return "<value><boolean>" + ((bool)value ? 1 : 0) + "</boolean></value>";
            return "<value><string>" + System.Security.SecurityElement.Escape((string)value) + "</string></value>";
        }

        /// <summary>Calls method; returns the HTTP response.</summary>
        private static HttpResponseMessage Send(string user, string password, string method, params object[] args)
        {
            string body = "<?xml version=\"1.0\"?><methodCall><methodName>" + method + "</methodName><params>"
                + string.Concat(args.Select(a => "<param>" + Param(a) + "</param>")) + "</params></methodCall>";
            using (var client = new HttpClient())
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
                return client.PostAsync("http://127.0.0.1:15000/rpc/", new StringContent(body, Encoding.UTF8, "text/xml")).Result;
            }
        }

        /// <summary>The [bool, message] answer of a call as the administrator.</summary>
        private static Tuple<bool, string> Call(string method, params object[] args)
        {
            XDocument doc = XDocument.Parse(Send(WebApp.Admin, AdminHash, method, args).Content.ReadAsStringAsync().Result);
            var values = doc.Descendants("data").First().Elements("value").ToList();
            return Tuple.Create(values[0].Value == "1", values[1].Value);
        }

        [Fact]
        public void DevicesAreRegisteredCheckedListedAndDeregistered()
        {
            string mac = "0c13" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal(Tuple.Create(true, "OK"), Call("redirect.registerDevice", "EGS-1", mac));
            Assert.Equal("device_had_existed", Call("redirect.registerDevice", "EGS-1", mac).Item2);
            Assert.Equal("mac_format_error", Call("redirect.registerDevice", "EGS-1", "12:34").Item2);
            Assert.True(Call("redirect.checkDevice", mac).Item1);
            Assert.Contains(mac, Call("redirect.listDevices", 0, 1000).Item2);
            Assert.Contains(mac, _app.SignIn().PostText("/en-US/Cpe/GetDeviceByPage", "start", "0", "search", mac));

            string[] more = { mac.Substring(0, 10) + "aa", mac.Substring(0, 10) + "ab" };
            Assert.True(Call("redirect.registerDevices", "EGS-1", more).Item1);
            Assert.True(Call("redirect.deRegisterDevices", (object)more).Item1);
            Assert.True(Call("redirect.deRegisterDevice", mac).Item1);
            Assert.Null(new DeviceProxy().GetDeviceByMac(mac));
            Assert.Null(new DeviceProxy().GetDeviceByMac(more[0]));
        }

        [Fact]
        public void CardsAreRegisteredCheckedAndDeregistered()
        {
            string card = "C" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(Call("redirect.registerCard", "{\"CardId\":\"" + card + "\",\"Name\":\"Alice\"}").Item1);
            Assert.Equal("card_had_existed", Call("redirect.registerCard", "{\"CardId\":\"" + card + "\",\"Name\":\"Alice\"}").Item2);
            Assert.Equal("cardId or cardName is empty", Call("redirect.registerCard", "{\"CardId\":\"" + card + "x\"}").Item2);
            Assert.True(Call("redirect.checkCard", card).Item1);
            Assert.True(Call("redirect.deRegisterCard", card).Item1);
            Assert.False(Call("redirect.checkCard", card).Item1);
        }

        [Fact]
        public void GeneralCardsAreRegisteredListedAndDeregistered()
        {
            string a = "G" + Guid.NewGuid().ToString("N").Substring(0, 8), b = a + "b";
            Assert.True(Call("redirect.registerGenCards", "[{\"CardId\":\"" + a + "\",\"Name\":\"A\"},{\"CardId\":\"" + b + "\",\"Name\":\"B\"}]").Item1);
            string listed = Call("redirect.listGenCards", 0, 1000).Item2;
            Assert.Contains(a, listed);
            Assert.Contains(b, listed);
            Assert.True(Call("redirect.deRegisterGenCards", (object)new[] { a, b }).Item1);
            Assert.DoesNotContain(a, Call("redirect.listGenCards", 0, 1000).Item2);
        }

        [Fact]
        public void DeviceActionsNeedAKnownReachableDevice()
        {
            string mac = "0c14" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.Equal("device_not_exist", Call("redirect.rebootDevice", mac).Item2);
            Assert.Equal("mac_format_error", Call("redirect.openDoor", "bad", true).Item2);
            Call("redirect.registerDevice", "EGS-1", mac);
            Tuple<bool, string> offline = Call("redirect.rebootDevice", mac);
            Assert.False(offline.Item1);
            Assert.EndsWith("[" + mac + "]", offline.Item2);
            Call("redirect.deRegisterDevice", mac);
        }

        [Fact]
        public void WrongPasswordLimitedAgentUnknownMethodAndBadArgumentsAreRefused()
        {
            Assert.Equal(HttpStatusCode.InternalServerError, Send(WebApp.Admin, "wrong", "redirect.listDevices", 0, 10).StatusCode);

            string agent = "agent" + Guid.NewGuid().ToString("N").Substring(0, 6);
            new AccountProxy().AddUser(new AccountEntity { Username = agent, Password = Hash(agent, "secret7"), IsAgent = true, Priority = AccountPriority.AGENT });
            Assert.Equal(HttpStatusCode.InternalServerError, Send(agent, Hash(agent, "secret7"), "redirect.listDevices", 0, 10).StatusCode);

            Assert.Contains("<fault>", Send(WebApp.Admin, AdminHash, "redirect.noSuchMethod").Content.ReadAsStringAsync().Result);
            Assert.Contains("<fault>", Send(WebApp.Admin, AdminHash, "redirect.listDevices", "zero", "ten").Content.ReadAsStringAsync().Result);
        }
    }
}
