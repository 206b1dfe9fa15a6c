using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BelsaRix.Maintain.Performance
{
    /// <summary>
    /// Base for the counter readers; caches one PerformanceCounter per category, counter and
    /// instance so repeated reads reuse it.
    /// </summary>
    public abstract class BasicPerformer
    {
        /// <summary>
        /// COUNT samples taken INTERVAL ms apart are averaged, about 50 ms per averaged reading.
        /// </summary>
        protected const int COUNT = 5;

        protected const int INTERVAL = 10;

        private Dictionary<string, PerformanceCounter> _counterDict = null;
        /// <summary>
        /// Under Mono some counters read 0 or are missing; those figures come from /proc, where a
        /// process's counter instance is named "&lt;pid&gt;/&lt;name&gt;".
        /// </summary>
        protected static readonly bool FromProc = Directory.Exists("/proc/self");
        /// <summary>
        /// The number after "key:" in a /proc file (kB in meminfo and status, bytes in io); 0 when
        /// the file or the key is missing.
        /// </summary>
        protected static float ProcValue(string file, string key)
        {
            try
            {
                string line = File.ReadLines(file).FirstOrDefault(l => l.StartsWith(key + ":"));
                return line == null ? 0 : float.Parse(line.Substring(key.Length + 1).Trim().Split(' ')[0], CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }
        protected static string ProcDir(string instanceName)
        {
            return "/proc/" + instanceName.Split('/')[0];
        }


        public BasicPerformer()
        {
            _counterDict = new Dictionary<string, PerformanceCounter>();
        }

        /// <summary>
        /// Returns null for a blank category or counter name, or when the counter cannot be created
        /// or first read.
        /// </summary>
        protected PerformanceCounter GetPerformCounter(string categoryName,
            string counterName, string instanceName)
        {
            if (categoryName == null || categoryName.Trim().Length == 0 ||
            counterName == null || counterName.Trim().Length == 0)
            {
                return null;
            }
            if (_counterDict == null)
                _counterDict = new Dictionary<string, PerformanceCounter>();

            PerformanceCounter pCounter = null;
            // The instance name is part of the key, so each process instance such as "w3wp#1" gets
            // its own counter.
            var key = categoryName + "-" + counterName + "-" + instanceName;
            if (!_counterDict.ContainsKey(key))
            {
                try
                {
                    //三种情况不会报异常 category name决定对应的Instance Name有具体填写或者是空字符串
                    //1.不存在的category name
                    //2.填写的正确category name instance name为空或者不填（构造的时候只需要category name和counter name两个参数）
                    //3.填写的正确category name并且也填写了正确的instance name
                    pCounter = new PerformanceCounter(categoryName, counterName, instanceName);
                    pCounter.MachineName = ".";//用于PerformanceCounter操作的计算机的名称 .代表本机
                    // The first NextValue of a rate counter has no earlier sample and yields 0;
                    // reading it here primes the counter for callers.
                    pCounter.NextValue();
                    // Only counters that were built and read without error are cached, so a failed
                    // lookup is tried again on the next call.
                    _counterDict.Add(key, pCounter);
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                pCounter = _counterDict[key];
            }
            return pCounter;
        }
    }
}
