/*
 * Reports physical memory figures. The total is read once at construction, from WMI or from
 * /proc/meminfo. Available memory is read on each call, and a process's private memory is read per
 * instance. Values are kept in KB; GetMemoryPropInfo converts the server totals to GB. Both
 * usage-rate calculations divide by the total fixed at construction. Counter-based readings are
 * the average of COUNT samples taken INTERVAL ms apart.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace BelsaRix.Maintain.Performance
{
    public class MemoryPerformer:BasicPerformer
    {
        /// <summary>
        /// Total physical memory in KB. It is set only by InitTotalMemory and stays 0 if that
        /// cannot read a total.
        /// </summary>
        private float _totalSizeKb = 0;

        public MemoryPerformer()
        {
            InitTotalMemory();
        }

        public float TotalSizeKb
        {
            get
            {
                return _totalSizeKb;
            }
        }


        public double CalMemoryUsageRate(double memoryUsage)
        {
            // The argument must be in KB like the total. For example, 409,600 KB out of 16,777,216
            // KB gives 2.44 (percent).
            return Math.Round((double)memoryUsage / _totalSizeKb * 100.0, 2);
        }

        public ServerPropertyInfo GetMemoryPropInfo()
        {
            ServerPropertyInfo propInfo = new ServerPropertyInfo();
            propInfo.PropertyName = "Memory";
            float availSizeKb = CalAvailMemory();
            // Dividing KB by 1024 twice gives GB, so 16,777,216 KB becomes 16.00.
            propInfo.TotalSize = Math.Round(_totalSizeKb / 1024 / 1024, 2);
            propInfo.AvailSize = Math.Round(availSizeKb / 1024 / 1024, 2);
            // With 4 GB available out of 16 GB, the result is (1 - 0.25) * 100 = 75.
            propInfo.UsageRate = Math.Round((1 - availSizeKb / _totalSizeKb) * 100, 2);
            return propInfo;
        }

        public double GetInstanceMemoryUsage(string instanceName)
        {
            if (instanceName == null || instanceName.Trim().Length == 0)
                return 0;
            // Under Mono the counter reads 0: the resident anonymous (private) memory, in kB.
            if (FromProc)
                return Math.Round(ProcValue(ProcDir(instanceName) + "/status", "RssAnon"), 2);
            var counter = GetPerformCounter("Process", "Working Set - Private", instanceName);
            if (counter != null)
            {
                float total = 0;
                for (int i = 0; i < COUNT; i++)
                {
                    //值为字节 Byte
                    total += (float)counter.NextValue();
                    Thread.Sleep(INTERVAL);
                }
                //内存占用大小 kb
                return Math.Round(total / COUNT / 1024, 2);
            }
            return 0;
        }

        /// <summary>
        /// 计算剩余内存
        /// </summary>
        /// <returns>剩余内存  单位KB</returns>
        private float CalAvailMemory()
        {
            // Under Mono the counter reads 0.
            if (FromProc)
                return ProcValue("/proc/meminfo", "MemAvailable");
            var counter = GetPerformCounter("Memory", "Available KBytes", "");
            if (counter != null)
            {
                //对每个counter进行平滑处理
                float total = 0;
                for (int i = 0; i < COUNT; i++)
                {
                    total += counter.NextValue();
                    Thread.Sleep(INTERVAL);
                }

                // The "Available KBytes" counter is already in KB, so only the average is taken
                // here.
                return total / COUNT;
            }
            return 0;
        }

        private void InitTotalMemory()
        {
            try
            {
                ManagementClass cimobject = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = cimobject.GetInstances();
                if (moc != null && moc.Count > 0)
                {
                    // Values are summed over every instance WMI returns, so any extra instance
                    // adds to the total.
                    foreach (ManagementObject mo in moc)
                    {
                        foreach (PropertyData data in mo.Properties)
                        {
                            //物理内存总大小
                            if (data.Name == "TotalPhysicalMemory")
                            {
                                //单位Byte
                                _totalSizeKb += (float.Parse(data.Value.ToString()));
                            }
                        }
                    }
                }

                // The conversion from bytes to KB happens once, after the sum. 17,179,869,184
                // bytes becomes 16,777,216 KB.
                _totalSizeKb = _totalSizeKb / 1024f;
            }
            catch
            {
                // Any WMI or parse failure leaves 0 total memory, and rates that divide by it give
                // no usable figure. Mono has no WMI: the total comes from /proc.
                _totalSizeKb = FromProc ? ProcValue("/proc/meminfo", "MemTotal") : 0;
            }       
        }
    }
}
