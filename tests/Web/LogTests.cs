using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using MiraLin.Entity.Account;
using MiraLin.Entity.Log;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Door log and Alerts pages, trace and SIP logs, and the logs 005 archives.</summary>
    [Collection("web")]
    public class LogTests
    {
        private readonly WebApp _app;
        private readonly string _owner = new AccountProxy().GetAccount(WebApp.Admin).IdString;

        public LogTests(WebApp app) { _app = app; }

        private static string Time(DateTime time) { return time.ToString("yyyy-MM-dd HH:mm:ss"); }

        /// <summary>Door units write their log times with slashes.</summary>
        private static string DoorTime(DateTime time) { return time.ToString("yyyy/MM/dd HH:mm:ss"); }

        private static string Text(HttpResponseMessage response) { return response.Content.ReadAsStringAsync().Result; }

        [Fact]
        public void DoorLogsAreListedSearchedExportedAndDeleted()
        {
            var client = _app.SignIn();
            string tag = Tag(), a = "0c15" + tag.Substring(0, 6) + "01", b = "0c15" + tag.Substring(0, 6) + "02";
            var proxy = new EgsLogProxy(_owner);
            proxy.AddLogs(new List<EgsLogEntity> {
                new EgsLogEntity { OwnerId = _owner, Mac = a, Result = "OK", Operator = "ann", CardNumber = "7001", AccessType = "card", CreateTime = DoorTime(DateTime.Now) },
                new EgsLogEntity { OwnerId = _owner, Mac = a, Result = "DENIED", Operator = "bob", CardNumber = "7002", AccessType = "card", CreateTime = DoorTime(DateTime.Now.AddDays(-2)) },
                new EgsLogEntity { OwnerId = _owner, Mac = b, Result = "OK", Operator = "cid", CardNumber = "7001", AccessType = "password", CreateTime = DoorTime(DateTime.Now) } });

            Assert.Equal(proxy.CountEgsLogs(null), (long)client.Post("/en-US/EgsLog/GetEgsLogByPage", "start", "0")["recordsTotal"]);
            Assert.Equal(new[] { a, b }, client.Post("/en-US/EgsLog/GetEgsLogByPage", "start", "0", "onlyTodayLog", "true", "search", tag.Substring(0, 6), "order", "Mac", "orderType", "asc")["data"].Select(l => (string)l["Mac"]));
            Assert.Equal(2, (int)client.Post("/en-US/EgsLog/GetEgsLogs", "start", "0", "mac", a)["recordsTotal"]);
            Assert.Equal(new[] { "bob" }, client.Post("/en-US/EgsLog/GetEgsLogs", "start", "0", "mac", a, "search", "DENIED")["data"].Select(l => (string)l["Operator"]));
            var found = client.Post("/en-US/EgsLog/SearchLogs", "start", "0", "cardId", "7001", "timeStart", DoorTime(DateTime.Today), "timeEnd", DoorTime(DateTime.Now.AddMinutes(1)), "search", tag.Substring(0, 6));
            Assert.Equal(new[] { a, b }, found["data"].Select(l => (string)l["Mac"]).OrderBy(m => m));
            Assert.Equal(2, (int)found["recordsTotal"]);

            var export = client.Send("/en-US/EgsLog/ExcelExport", "Mac", a, "StartTime", "", "EndTime", "");
            var sheet = new XSSFWorkbook(export.Content.ReadAsStreamAsync().Result).GetSheetAt(0);
            Assert.Equal(2, sheet.LastRowNum);
            Assert.Equal(new[] { "7001", "7002" }, new[] { 1, 2 }.Select(r => sheet.GetRow(r).Cells.Select(c => c.StringCellValue).Single(v => v.StartsWith("700"))).OrderBy(v => v));
            Assert.DoesNotContain("PK", Text(client.Send("/en-US/EgsLog/ExcelExport", "Mac", "0c15ffffffff")).Substring(0, 2));

            string[] ids = proxy.GetLogsByMac(a).Select(l => l.IdString).ToArray();
            Assert.Equal(200, (int)client.Post("/en-US/EgsLog/DeleteEgsLogs", "egsLogIds[]", string.Join(",", ids))["StatusCode"]);
            Assert.Null(proxy.GetLogsByMac(a));
            Assert.Equal(200, (int)client.Post("/en-US/EgsLog/DeleteAllEgsLogs")["StatusCode"]);
            Assert.Equal(0, proxy.CountEgsLogs(null));
        }

        [Fact]
        public void AlertsAreListedClearedAndDeletedAndTheirMailsChosen()
        {
            var client = _app.SignIn();
            string mac = AddDevices(client, "EGS-T", 1)[0];
            var proxy = new AlertProxy(_owner);
            long ringing = long.Parse((string)client.Post("/en-US/Alert/CountRingingAlert")["Message"]);
            proxy.AddAlerts(new List<AlertEntity> {
                new AlertEntity { OwnerId = _owner, Mac = mac, Type = WarnType.OFFLINE, Level = AlertLevel.WARN, Remark = "gone", CreateTime = Time(DateTime.Now) },
                new AlertEntity { OwnerId = _owner, Mac = mac, Type = WarnType.REG_EXCEPTION, Level = AlertLevel.WARN, Remark = "sip", CreateTime = Time(DateTime.Now) },
                new AlertEntity { OwnerId = _owner, Mac = mac, Type = WarnType.OFFLINE, Level = AlertLevel.WARN, IsClear = true, Remark = "back", CreateTime = Time(DateTime.Now.AddDays(-1)) } });

            var page = client.Post("/en-US/Alert/GetAlertByPage", "start", "0", "mac", mac);
            Assert.Equal(3, (int)page["recordsTotal"]);
            Assert.Equal(new[] { "gone", "sip" }, client.Post("/en-US/Alert/GetAlertByPage", "start", "0", "mac", mac, "isClear", "false", "order", "Remark", "orderType", "asc")["data"].Select(l => (string)l["Remark"]));
            Assert.Equal(new[] { "sip" }, client.Post("/en-US/Alert/GetAlertByPage", "start", "0", "mac", mac, "warnType", "REG_EXCEPTION")["data"].Select(l => (string)l["Remark"]));
            Assert.Equal(new[] { "back" }, client.Post("/en-US/Alert/GetAlertByPage", "start", "0", "mac", mac, "search", "back")["data"].Select(l => (string)l["Remark"]));
            Assert.Equal(ringing + 2, long.Parse((string)client.Post("/en-US/Alert/CountRingingAlert")["Message"]));
            Assert.Contains(mac, Message(client.Post("/en-US/Alert/GetRingingDevice", "page", "0")).Select(d => (string)d["Mac"]));

            string[] ids = proxy.GetAlertsByMac(mac).Where(l => !l.IsClear).Select(l => l.IdString).ToArray();
            Assert.Equal(200, (int)client.Post("/en-US/Alert/UnbindAlerts", "alertIds[]", string.Join(",", ids))["StatusCode"]);
            Assert.All(proxy.GetAlertsByMac(mac), l => Assert.True(l.IsClear));
            Assert.NotNull(proxy.GetAlert(ids[0]).UnbindTime);
            Assert.Equal(ringing, long.Parse((string)client.Post("/en-US/Alert/CountRingingAlert")["Message"]));
            Assert.Equal(200, (int)client.Post("/en-US/Alert/DeleteAlerts", "alertIds[]", ids[0])["StatusCode"]);
            Assert.Null(proxy.GetAlert(ids[0]));
            Assert.Equal(500, (int)client.Post("/en-US/Alert/DeleteAlerts")["StatusCode"]);

            // which alert types are mailed
            JArray types = (JArray)Message(client.Post("/en-US/Alert/GetAlertTypeList"))["NotifyList"];
            try
            {
                JArray changed = (JArray)types.DeepClone();
                changed.First(t => (int)t["Type"] == (int)WarnType.REG_EXCEPTION)["IsNotify"] = false;
                client.Http.PostAsync("/en-US/Alert/SetAlertTypeList", new StringContent(changed.ToString())).Wait();
                Assert.False(new AlertNotifyProxy().GetAlertNotifyByOwnerId(_owner).NotifyList.Single(n => n.Type == WarnType.REG_EXCEPTION).IsNotify);
                Assert.False((bool)Message(client.Post("/en-US/Alert/GetAlertTypeList"))["NotifyList"].First(t => (int)t["Type"] == (int)WarnType.REG_EXCEPTION)["IsNotify"]);
            }
            finally
            {
                client.Http.PostAsync("/en-US/Alert/SetAlertTypeList", new StringContent(types.ToString())).Wait();
            }
        }

        [Fact]
        public void TraceAndSipLogsAreListedExportedAndDeleted()
        {
            var client = _app.SignIn();
            string mac = "0c16" + Tag().Substring(0, 8);
            var proxy = new TraceLogProxy(_owner);
            proxy.AddLogs(new List<TraceLogEntity> {
                new TraceLogEntity { OwnerId = _owner, Mac = mac, Type = TraceLogType.INFO, Remark = "Inform", CreateTime = Time(DateTime.Now) },
                new TraceLogEntity { OwnerId = _owner, Mac = mac, Type = TraceLogType.ERROR, Remark = "fault, 9002", CreateTime = Time(DateTime.Now) },
                new TraceLogEntity { OwnerId = _owner, Mac = mac, Type = TraceLogType.SIPMSG, Remark = "REGISTER", CreateTime = Time(DateTime.Now) },
                new TraceLogEntity { OwnerId = _owner, Mac = mac, Type = TraceLogType.SIPMSG, Remark = "INVITE", CreateTime = Time(DateTime.Now.AddDays(-1)) } });

            Assert.Equal(new[] { "Inform", "fault, 9002" }, client.Post("/en-US/TraceLog/GetTraceLogByDate", "skip", "0", "mac", mac)["data"].Select(l => (string)l["Remark"]).OrderBy(r => r, StringComparer.Ordinal));
            Assert.Equal(new[] { "REGISTER" }, client.Post("/en-US/TraceLog/GetSipLogByDate", "skip", "0", "mac", mac)["data"].Select(l => (string)l["Remark"]));
            var yesterday = client.Post("/en-US/TraceLog/GetSipLogByDate", "skip", "1", "mac", mac);
            Assert.Equal(new[] { "INVITE" }, yesterday["data"].Select(l => (string)l["Remark"]));

            string csv = Text(client.Http.GetAsync("/en-US/TraceLog/GetByMac?mac=" + mac).Result);
            Assert.Equal(5, csv.Trim().Split('\n').Length);
            Assert.Contains("\"fault, 9002\"", csv);

            Assert.Equal(200, (int)client.Post("/en-US/TraceLog/DeleteSipLogs", "sipLogIds[]", (string)yesterday["data"][0]["IdString"])["StatusCode"]);
            Assert.Equal(3, proxy.GetLogsByMac(mac).Count);
            Assert.Equal(500, (int)client.Post("/en-US/TraceLog/DeleteSipLogs")["StatusCode"]);
        }

        [Fact]
        public void ArchivedLogsAreListedDownloadedAndDeleted()
        {
            var client = _app.SignIn();
            string mac = AddDevices(client, "EGS-T", 1)[0];
            string date = DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd");
            string root = Path.Combine(WebApp.Root, "ExtKits", "OverdueTracker");
            // (page, type folder, owner in the name) as 005 names its archives
            var archives = new[] { Tuple.Create("Alert", "alert", _owner, "Alert"), Tuple.Create("EgsLog", "egslog", mac, "EgsLog"), Tuple.Create("TraceLog", "tracelog", mac, "TraceLog") };
            var files = new List<string>();
            try
            {
                foreach (var archive in archives)
                {
                    string name = archive.Item2 + archive.Item3 + "_" + date + ".xls";
                    string file = Path.Combine(root, archive.Item2, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    var book = new HSSFWorkbook();
                    book.CreateSheet(name).CreateRow(0).CreateCell(0).SetCellValue("archived " + archive.Item2);
                    using (var stream = File.Create(file))
                        book.Write(stream);
                    files.Add(file);

                    string page = "/en-US/" + archive.Item1 + "/";
                    var listed = client.Post(page + "GetOverdue" + archive.Item4 + "ByDate", "skip", "8");
                    Assert.Equal(name, (string)Message(listed).Single()["FileName"]);
                    Assert.Equal(500, (int)client.Post(page + "GetOverdue" + archive.Item4 + "ByDate", "skip", "7")["StatusCode"]);
                    byte[] downloaded = client.Http.GetAsync(page + "DownloadOverdue" + archive.Item4 + "?file=" + name).Result.Content.ReadAsByteArrayAsync().Result;
                    Assert.Equal("archived " + archive.Item2, new HSSFWorkbook(new MemoryStream(downloaded)).GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue);

                    Assert.Equal(200, (int)client.Post(page + "DeleteOverdue" + archive.Item4, "file", name)["StatusCode"]);
                    Assert.False(File.Exists(file));
                    Assert.Equal(500, (int)client.Post(page + "GetOverdue" + archive.Item4 + "ByDate", "skip", "8")["StatusCode"]);
                }
            }
            finally
            {
                files.ForEach(File.Delete);
            }
        }
    }
}
