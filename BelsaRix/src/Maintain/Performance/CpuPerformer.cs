/*
 * Measures CPU usage through BasicPerformer's cached performance counters, both for the whole
 * server and for one process instance. Each reading takes two samples one second apart and uses
 * the second, so every call blocks for about a second.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace BelsaRix.Maintain.Performance
{
    public class CpuPerformer:BasicPerformer
    {
        //CPU颗数
        private int _pCount = Environment.ProcessorCount;

        public CpuPerformer() 
        {
        }

        public ServerPropertyInfo GetTotalCpuUsage()
        {
            // Overall usage comes from the Idle process: 100 minus idle time per core. Mono has
            // no Idle process; its processor total over all cores is the same figure.
            var counter = FromProc ? GetPerformCounter("Processor", "% Processor Time", "_Total")
                : GetPerformCounter("Process", "% Processor Time", "Idle");
            if (counter != null)
            {
                // The cached counter's last sample may be old, so this call resets the baseline
                // and the next call returns the average over the one-second sleep.
                counter.NextValue();
                Thread.Sleep(1000);
                var v = counter.NextValue();
                return new ServerPropertyInfo()
                {
                    PropertyName = "Cpu",
                    //取Idle值得到CPU使用率
                    UsageRate = Math.Round((double)(FromProc ? v : 100 - v / _pCount), 2),
                };
            }
            // When no counter can be created, a default is returned: PropertyName is null and
            // UsageRate is 0.
            return default(ServerPropertyInfo);
        }

        public double GetInstanceCpuUsage(string instanceName)
        {
            if (instanceName == null || instanceName.Trim().Length == 0)
                return 0;
            var counter = GetPerformCounter("Process", "% Processor Time", instanceName);
            if (counter != null)
            {
                counter.NextValue();
                Thread.Sleep(1000);
                var v = counter.NextValue();
                //该实例的cpu使用率
                return Math.Round((double)(v / _pCount), 2);
            }
            return 0;
        }    
    }
}
