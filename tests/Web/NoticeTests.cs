using System;
using System.Linq;
using System.Threading;
using Database.Entity.Remind;
using MiraLin.Entity.Account;
using MiraLin.Entity.Notification;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Notices and Reminders pages.</summary>
    [Collection("web")]
    public class NoticeTests
    {
        private readonly WebApp _app;
        private readonly string _owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;

        public NoticeTests(WebApp app) { _app = app; }

        private static string Time(DateTime time) { return time.ToString("yyyy-MM-dd HH:mm:ss"); }

        private static string Notice(string topic, DateTime from, DateTime to, string audience, string level)
        {
            return new JObject { ["Topic"] = topic, ["Message"] = "about " + topic, ["StartValidTime"] = Time(from), ["EndValidTime"] = Time(to), ["Audience"] = audience, ["Level"] = level }.ToString();
        }

        [Fact]
        public void NoticesAreAddedPagedChangedAndRemoved()
        {
            var client = _app.SignIn();
            string tag = Tag();
            DateTime from = DateTime.Now.AddDays(1);
            string[] ids = new[] { "n1", "n2" }.Select(n => (string)Message(client.Post("/en-US/Notify/AddNotification", "notify", Notice(n + tag, from, from.AddDays(1), "All", "NORMAL")))["IdString"]).ToArray();
            Assert.Equal(500, (int)client.Post("/en-US/Notify/AddNotification", "notify", Notice("a topic over 16 chars", from, from, "All", "LOW"))["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Notify/AddNotification", "notify", Notice("ends early" + tag, from, from.AddHours(-1), "All", "LOW"))["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Notify/AddNotification", "notify", Notice("past" + tag, DateTime.Now.AddHours(-1), from, "All", "LOW"))["StatusCode"]);

            var page = client.Post("/en-US/Notify/GetNotifysByPage", "start", "0", "search", tag);
            Assert.Equal(2, (int)page["recordsTotal"]);
            Assert.All(page["data"], n => Assert.Equal((int)NotifyState.UNSTARTED, (int)n["State"]));

            Assert.Equal(200, (int)client.Post("/en-US/Notify/UpdateNotification", "id", ids[1], "notify", Notice("a&b" + tag, from, from.AddDays(3), "All", "HIGH"))["StatusCode"]);
            NotifyEntity changed = new NotifyProxy().GetNotifyById(ids[1]);
            Assert.Equal(new object[] { "a&amp;b" + tag, Time(from.AddDays(3)), NotifyLevel.HIGH, _owner }, new object[] { changed.Topic, changed.EndValidTime, changed.Level, changed.OwnerId });
            Assert.Equal(500, (int)client.Post("/en-US/Notify/UpdateNotification", "id", "", "notify", Notice("x", from, from, "All", "LOW"))["StatusCode"]);

            Assert.Equal(200, (int)client.Post("/en-US/Notify/RemoveNotifications", "ids[]", string.Join(",", ids))["StatusCode"]);
            Assert.All(ids, id => Assert.Null(new NotifyProxy().GetNotifyById(id)));
            Assert.Equal(500, (int)client.Post("/en-US/Notify/RemoveNotifications", "ids[]", ids[0])["StatusCode"]);
        }

        [Fact]
        public void ANoticeComesIntoForceForItsAudienceAndIsMailed()
        {
            var client = _app.SignIn();
            string topic = "now" + Tag();
            DateTime from = DateTime.Now.AddSeconds(2);
            client.Post("/en-US/Notify/AddNotification", "notify", Notice(topic, from, from.AddHours(1), _owner, "NORMAL"));
            client.Post("/en-US/Notify/AddNotification", "notify", Notice("other" + topic, from, from.AddHours(1), "000000000000000000000000", "NORMAL"));

            // the notice service reads the notices in force once a minute
            JObject valid = null;
            for (DateTime until = DateTime.Now.AddSeconds(75); DateTime.Now < until; Thread.Sleep(1000))
                if ((int)(valid = client.Post("/en-US/Notify/GetValidNotifications", "start", "0"))["StatusCode"] == 200 && ((string)valid["Message"]).Contains(topic))
                    break;
            Assert.Equal(new[] { topic }, Message(valid).Select(n => (string)n["Topic"]).Where(t => t.EndsWith(topic)));
            Assert.NotNull(_app.Mail.WaitFor(topic, 15));
        }

        [Fact]
        public void RemindersAreAddedPagedChangedRemovedAndShownInTheirWindow()
        {
            var client = _app.SignIn();
            string tag = Tag();
            DateTime from = DateTime.Now.AddSeconds(2);
            string sys = (string)Message(client.Post("/en-US/Remind/AddRemind", "remind", Notice("sys" + tag, from, from.AddHours(1), "All", "SYS")))["IdString"];
            string user = (string)Message(client.Post("/en-US/Remind/AddRemind", "remind", Notice("usr" + tag, from, from.AddHours(1), "All", "USER")))["IdString"];
            Assert.Equal(500, (int)client.Post("/en-US/Remind/AddRemind", "remind", Notice("a topic over 16 chars", from, from, "All", "SYS"))["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Remind/AddRemind", "remind", Notice("past" + tag, DateTime.Now.AddHours(-1), from, "All", "SYS"))["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/Remind/AddRemind", "remind", Notice("early" + tag, from, from.AddHours(-1), "All", "SYS"))["StatusCode"]);

            var page = client.Post("/en-US/Remind/GetRemindByPage", "start", "0", "search", tag);
            Assert.Equal(2, (int)page["recordsTotal"]);
            new RemindProxy().GetReminds(_owner, 0, null, null, out long total);
            Assert.Equal(total, (long)client.Post("/en-US/Remind/GetRemindByPage", "start", "0")["recordsTotal"]);

            Assert.Equal(200, (int)client.Post("/en-US/Remind/UpdateRemind", "id", user, "remind", Notice("usr" + tag, from, from.AddHours(2), _owner, "USER"))["StatusCode"]);
            Assert.Equal(_owner, new RemindProxy().GetRemindById(user).Audience);
            Assert.Equal(500, (int)client.Post("/en-US/Remind/UpdateRemind", "id", "", "remind", Notice("x", from, from, "All", "USER"))["StatusCode"]);

            // the sign-in page shows the system reminder, a signed-in page the user's
            Thread.Sleep(2500);
            Assert.Equal("sys" + tag, (string)Message(JObject.Parse(_app.NewClient().Http.GetAsync("/en-US/Remind/GetDialogRemind").Result.Content.ReadAsStringAsync().Result))["Topic"]);
            Assert.Equal("usr" + tag, (string)Message(JObject.Parse(client.Http.GetAsync("/en-US/Remind/GetDialogRemind").Result.Content.ReadAsStringAsync().Result))["Topic"]);

            Assert.Equal(200, (int)client.Post("/en-US/Remind/RemoveReminds", "ids[]", sys + "," + user)["StatusCode"]);
            Assert.Null(new RemindProxy().GetRemindById(sys));
            Assert.Equal(400, (int)JObject.Parse(_app.NewClient().Http.GetAsync("/en-US/Remind/GetDialogRemind").Result.Content.ReadAsStringAsync().Result)["StatusCode"]);
        }
    }
}
