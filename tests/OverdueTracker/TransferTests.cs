using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MiraLin.Entity.Account;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace Tests.OverdueTracker
{
    /// <summary>
    /// Runs one daily transfer of 005's TransferServer in an AppDomain based where the web app
    /// installs the service (BelsaRix/ExtKits/OverdueTracker), as mono-service runs it.
    /// </summary>
    public class TransferRun : IDisposable
    {
        public static readonly string ServiceDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../BelsaRix/ExtKits/OverdueTracker"));
        public readonly string Old = DateTime.Now.AddDays(-8).ToString("yyyy-MM-dd");
        public readonly string Recent = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        public readonly AccountEntity English, Chinese, Empty, Blocked;
        public readonly string EnglishMac, ChineseMac, BlockedMac;

        public TransferRun()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            English = AddAccount("en" + tag, "en-US");
            Chinese = AddAccount("zh" + tag, "zh-CN");
            Empty = AddAccount("none" + tag, "en-US");
            EnglishMac = "0c11" + tag;
            ChineseMac = "0c12" + tag;
            Blocked = AddAccount("blk" + tag, "en-US");
            BlockedMac = "0c13" + tag;
            foreach (string day in new[] { Old, Recent })
            {
                Store(English, EnglishMac, day);
                Store(Chinese, ChineseMac, day);
                Store(Blocked, BlockedMac, day);
            }
            // a folder where the account's alert archive goes: that file cannot be written
            Directory.CreateDirectory(Archive(AlertEntity.CollectionName, Blocked.IdString));

            AppDomain domain = AppDomain.CreateDomain("OverdueTracker", null, new AppDomainSetup { ApplicationBase = ServiceDir });
            try
            {
                var runner = (Runner)domain.CreateInstanceFromAndUnwrap(typeof(Runner).Assembly.Location, typeof(Runner).FullName);
                runner.Transfer();
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static AccountEntity AddAccount(string name, string lang)
        {
            var account = new AccountEntity { Username = name, LastLang = lang, Priority = AccountPriority.NORMAL, CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            new AccountProxy().AddUser(account);
            return new AccountProxy().GetAccount(name);
        }

        private static void Store(AccountEntity account, string mac, string day)
        {
            string owner = account.IdString, time = day + " 10:00:00";
            new DeviceProxy().AddDevices(new List<DeviceEntity> { new DeviceEntity { OwnerId = owner, Mac = mac, Model = "EGS" } });
            new EgsLogProxy(owner).AddLogs(new List<EgsLogEntity> { new EgsLogEntity { OwnerId = owner, Mac = mac, Result = "OK", CreateTime = time.Replace('-', '/') } });
            new TraceLogProxy(owner).AddLogs(new List<TraceLogEntity> { new TraceLogEntity { OwnerId = owner, Mac = mac, Remark = "trace", CreateTime = time } });
            new LogProxy(owner).AddLogs(new List<LogEntity> { new LogEntity { OwnerId = owner, User = account.Username, Action = "LG_MSG_DEV_REB", Arguments = mac, CreateTime = time } });
            new AlertProxy(owner).AddAlerts(new List<AlertEntity> { new AlertEntity { OwnerId = owner, Mac = mac, Remark = "alert", CreateTime = time } });
            new DownloadLogProxy(owner).AddDownloadLogs(new List<DownloadLogEntity> { new DownloadLogEntity { OwnerId = owner, Mac = mac, Result = "OK", CreateTime = time } });
            new TaskStatusProxy().AddStatus(new TaskStatusEntity { OwnerId = owner, Key = mac, CreateTime = time, Status = new AcsTaskStatus { Action = "Reboot", Parameters = new Dictionary<string, List<string>>() } });
            new TR069StatusProxy().AddStatus(new TR069StatusEntity { OwnerId = owner, Key = mac, CreateTime = time, Status = new TR069Status { Mac = mac } });
        }

        public string Archive(string collection, string ownerOrMac)
        {
            return Path.Combine(ServiceDir, collection, collection + ownerOrMac + "_" + Old + ".xls");
        }

        public static List<string[]> Rows(string file)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                ISheet sheet = new HSSFWorkbook(fs).GetSheetAt(0);
                return Enumerable.Range(0, sheet.LastRowNum + 1).Select(r => sheet.GetRow(r).Cells.Select(c => c.StringCellValue).ToArray()).ToList();
            }
        }

        public void Dispose()
        {
            foreach (string name in new[] { English.IdString, Chinese.IdString, Blocked.IdString, EnglishMac, ChineseMac, BlockedMac })
                foreach (string file in Directory.GetFiles(ServiceDir, "*" + name + "_*.xls", SearchOption.AllDirectories))
                    File.Delete(file);
            Directory.Delete(Archive(AlertEntity.CollectionName, Blocked.IdString));
        }

        /// <summary>Runs inside the service's AppDomain.</summary>
        public class Runner : MarshalByRefObject
        {
            public void Transfer()
            {
                Type server = typeof(global::OverdueTracker.WorkService).Assembly.GetType("OverdueTracker.DataTransfer.TransferServer");
                object instance = Activator.CreateInstance(server, true);
                server.GetMethod("DoTransfer", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, null);
            }
        }
    }

    public class TransferTests : IClassFixture<TransferRun>
    {
        private readonly TransferRun _run;

        public TransferTests(TransferRun run) { _run = run; }

        [Fact]
        public void OldRecordsOfEachKindAreArchivedPerAccountAndRemoved()
        {
            foreach (var account in new[] { Tuple.Create(_run.English, _run.EnglishMac), Tuple.Create(_run.Chinese, _run.ChineseMac) })
            {
                string owner = account.Item1.IdString, mac = account.Item2;
                string[] perMac = { EgsLogEntity.CollectionName, TraceLogEntity.CollectionName };
                string[] perOwner = { LogEntity.CollectionName, AlertEntity.CollectionName, DownloadLogEntity.CollectionName };
                foreach (string collection in perMac)
                    Assert.Equal(2, TransferRun.Rows(_run.Archive(collection, mac)).Count);   // header + the old record
                foreach (string collection in perOwner)
                    Assert.Equal(2, TransferRun.Rows(_run.Archive(collection, owner)).Count);
                Assert.Contains(TransferRun.Rows(_run.Archive(TaskStatusEntity.CollectionName, owner)), r => r.Contains(mac));
                Assert.Contains(TransferRun.Rows(_run.Archive(TR069StatusEntity.CollectionName, owner)), r => r.Contains(mac));

                // only the recent record of each kind stays in the store
                Assert.Equal(new[] { _run.Recent + " 10:00:00" }, new LogProxy(owner).GetLogs(0, null, null).Select(l => l.CreateTime));
                Assert.Single(new EgsLogProxy(owner).GetLogsByMac(mac));
                Assert.Single(new AlertProxy(owner).GetAlertsByMacs(new List<string> { mac }));
                Assert.Single(new DownloadLogProxy(owner).GetDownloadLogs());
                Assert.Equal(_run.Recent + " 10:00:00", new TraceLogProxy(owner).GetLogsByMac(mac, _run.Recent).Single().CreateTime);
            }
        }

        [Fact]
        public void RecordsWhoseArchiveCannotBeWrittenStayInTheStore()
        {
            Assert.Equal(2, new AlertProxy(_run.Blocked.IdString).GetAlertsByMacs(new List<string> { _run.BlockedMac }).Count);
        }

        [Fact]
        public void UserLogActionsAreTranslatedIntoTheAccountsLanguage()
        {
            string[] english = TransferRun.Rows(_run.Archive(LogEntity.CollectionName, _run.English.IdString))[1];
            string[] chinese = TransferRun.Rows(_run.Archive(LogEntity.CollectionName, _run.Chinese.IdString))[1];
            Assert.Equal("Rebooted devices: " + _run.EnglishMac, english[1]);
            Assert.Equal("重启设备：" + _run.ChineseMac, chinese[1]);
        }

        [Fact]
        public void AnAccountWithoutRecordsGetsNoFile()
        {
            Assert.Empty(Directory.GetFiles(TransferRun.ServiceDir, "*" + _run.Empty.IdString + "*", SearchOption.AllDirectories));
        }
    }
}
