using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Entity.Log;
using MongoDB.Bson;
using Xunit;

namespace Tests.MiraLin
{
    /// <summary>001's proxies on the store, as the program uses them.</summary>
    public class ProxyTests
    {
        private static string NewOwner() { return ObjectId.GenerateNewId().ToString(); }

        private static List<EgsLogEntity> EgsLogs(string owner, int count, string day)
        {
            return Enumerable.Range(0, count).Select(i => new EgsLogEntity
            {
                OwnerId = owner,
                Mac = i % 10 == 0 ? "0c11ABCDEF" + i.ToString("00") : "0c1100000" + i.ToString("000"),
                CreateTime = day + " 10:" + (i / 60).ToString("00") + ":" + (i % 60).ToString("00"),
                Result = "OK"
            }).ToList();
        }

        [Fact]
        public void PagesCarryTheTotalOfAllMatches()
        {
            string owner = NewOwner();
            var proxy = new EgsLogProxy(owner);
            proxy.AddLogs(EgsLogs(owner, 150, "2026/12/01"));
            proxy.AddLogs(EgsLogs(owner, 5, "2026/12/02"));

            long total;
            List<EgsLogEntity> first = proxy.GetEgsLogsByDate(0, "2026-12-01", null, null, out total);
            Assert.Equal(100, first.Count);
            Assert.Equal(150, total);
            Assert.Equal("2026/12/01 10:02:29", first[0].CreateTime);   // newest first

            List<EgsLogEntity> second = proxy.GetEgsLogsByDate(1, "2026-12-01", null, null, out total);
            Assert.Equal(50, second.Count);
            Assert.Empty(first.Select(l => l.IdString).Intersect(second.Select(l => l.IdString)));
            Assert.Null(proxy.GetEgsLogsByDate(2, "2026-12-01", null, null, out total));
        }

        [Fact]
        public void SearchIgnoresCaseAndOwnersStayApart()
        {
            string owner = NewOwner(), other = NewOwner();
            new EgsLogProxy(owner).AddLogs(EgsLogs(owner, 30, "2026/12/01"));
            new EgsLogProxy(other).AddLogs(EgsLogs(other, 30, "2026/12/01"));

            long total;
            List<EgsLogEntity> found = new EgsLogProxy(owner).SearchEgsLogsByDate(0, "2026-12-01", "abcdef", null, null, out total);
            Assert.Equal(3, total);
            Assert.All(found, l => Assert.Equal(owner, l.OwnerId));
            Assert.Equal(30, new EgsLogProxy(other).CountEgsLogs(null));
        }

        [Fact]
        public void UpdateAndDeleteByIds()
        {
            string owner = NewOwner();
            var proxy = new LogProxy(owner);
            proxy.AddLogs(new List<LogEntity>
            {
                new LogEntity { OwnerId = owner, User = "admin", Action = "LOGIN", CreateTime = "2026-12-01 10:00:00" },
                new LogEntity { OwnerId = owner, User = "admin", Action = "LOGOUT", CreateTime = "2026-12-01 11:00:00" },
                new LogEntity { OwnerId = owner, User = "bob", Action = "LOGIN", CreateTime = "2026-12-01 12:00:00" }
            });
            List<LogEntity> logs = proxy.GetLogs(0, "CreateTime", "asc");

            proxy.UpdateLog(logs[0].IdString, "Remark", "checked");
            Assert.Equal("checked", proxy.GetLog(logs[0].IdString).Remark);
            Assert.Null(proxy.GetLog(logs[1].IdString).Remark);

            proxy.DeleteLogs(new List<string> { logs[0].IdString, logs[2].IdString });
            Assert.Equal(new[] { "LOGOUT" }, proxy.GetLogs(0, null, null).Select(l => l.Action));
        }

        [Fact]
        public void AnotherProcessSeesWhatThisOneStored()
        {
            string owner = NewOwner();
            new LogProxy(owner).AddLogs(new List<LogEntity> { new LogEntity { OwnerId = owner, User = "web", Action = "ADD", CreateTime = "2026-12-01 10:00:00" } });

            Assert.Equal("web ADD", ChildProcess.Run("list-logs", owner).Trim());

            ChildProcess.Run("add-log", owner, "client", "NOTIFY");
            Assert.Equal(new[] { "ADD", "NOTIFY" }, new LogProxy(owner).GetLogs(0, "Action", "asc").Select(l => l.Action));
        }
    }
}
