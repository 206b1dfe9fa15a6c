using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using Log = MiraLin.Logger.Logger;

namespace Tests.MiraLin
{
    /// <summary>001's daily log files.</summary>
    public class LoggerTests
    {
        [Fact]
        public void ImportantEntriesWrittenAtOnceAreAllKept()
        {
            string owner = "log" + Guid.NewGuid().ToString("N");
            Parallel.For(0, 200, i => Log.Trace(owner, "entry " + i, true));
            string file = Log.GetLogPath() + "/" + Log.GetCurrentDate() + "-" + owner + ".txt";
            Assert.Equal(200, File.ReadAllLines(file).Length);
            File.Delete(file);
        }
    }
}
