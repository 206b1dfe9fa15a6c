/*
 * Collects one snapshot of server-wide and per-process performance. A single lazily created
 * instance holds one CpuPerformer, one MemoryPerformer and one DiskPerformer, so their cached
 * counters last across calls. GetPerformanceData starts GetPerformanceInfo asynchronously through
 * the delegate's BeginInvoke. It then checks _taskFinished every 10 ms until DataCollectFinished
 * stores the result and sets the flag. GetPerformanceInfo gathers server figures and process
 * figures as two parallel tasks. The process side starts one task for each running instance of
 * each listed program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BelsaRix.MountManagement;

namespace BelsaRix.Maintain.Performance
{
    public class PerformCollector
    {
        /// <summary>
        /// fdms包含的进程
        /// </summary>
        private string[] RenviraProcessArr = { "SolmeRo", "OverdueTracker",
        "DeviceOrientator","mongod","w3wp"};

        /// <summary>
        /// 标记异步任务是否完成 
        /// </summary>
        private bool _taskFinished = false;

        /// <summary>
        /// Holds the result of the last collection that succeeded. A failed run leaves it
        /// unchanged.
        /// </summary>
        private PerformanceInfo _performInfo = null;

        /// <summary>
        /// The delegate is created once and also passed as the async state, so the callback can
        /// call EndInvoke on the same delegate.
        /// </summary>
        private Func<PerformanceInfo> _asyncDataFunc = null;

        private CpuPerformer _cpuPerformer = null;

        private MemoryPerformer _memoryPerformer = null;

        private DiskPerformer _diskPerformer = null;
        
        private static PerformCollector _colletor = null;

        private PerformCollector() 
        {
            _cpuPerformer = new CpuPerformer();
            _memoryPerformer = new MemoryPerformer();
            _diskPerformer = new DiskPerformer();
            _asyncDataFunc = new Func<PerformanceInfo>(GetPerformanceInfo);
        }

        public static PerformCollector GetInstance()
        {
            // The instance is created on the first call and shared by every later caller.
            if (_colletor == null)
            {
                _colletor = new PerformCollector();
            }
            return _colletor;
        }

        public void Initialize()
        {
            // This runs one collection on a thread pool thread and discards its result. It fills
            // the performers' counter caches and sets _performInfo; the caller does not wait for
            // it.
            ThreadPool.QueueUserWorkItem((o) => { GetPerformanceData(); });
        }

        public PerformanceInfo GetPerformanceData()
        {
            // The flag is reset before starting so the loop waits for this run instead of
            // returning on a flag left by an earlier run.
            _taskFinished = false;
            StartCollectData();
            // A full collection takes at least about a second, because the CPU readings each sleep
            // one second.
            while (!_taskFinished)
            {
                Thread.Sleep(10);
            }
            return _performInfo;
        }

        private void StartCollectData()
        {
           // BeginInvoke runs GetPerformanceInfo on a pool thread and calls DataCollectFinished
           // when it ends, whether it succeeded or failed.
           _asyncDataFunc?.BeginInvoke(new AsyncCallback(DataCollectFinished), _asyncDataFunc);
        }

        /// <summary>
        /// 获取性能信息
        /// </summary>
        /// <returns></returns>
        private PerformanceInfo GetPerformanceInfo()
        {
            //获取服务器总体性能
            var getServerInfoTask = new Task<List<ServerPropertyInfo>>(GetServerPropInfos);
            //获取进程占用情况
            var getProcessInfoTask =new Task<List<ProcessPerformInfo>>(GetProcessPerformInfos);
            getServerInfoTask.Start();
            getProcessInfoTask.Start();
            // WaitAll returns only when both tasks are done. If either task fails, it throws an
            // AggregateException, which EndInvoke then rethrows inside the callback.
            Task.WaitAll(getServerInfoTask, getProcessInfoTask);
            var serverInfoList = getServerInfoTask.Result;
            var processInfoList = getProcessInfoTask.Result;
            return new PerformanceInfo(serverInfoList, processInfoList);
        }

        /// <summary>
        /// 监控指标信息获取完毕
        /// </summary>
        /// <param name="result"></param>
        private void DataCollectFinished(IAsyncResult result)
        {
            try
            {
                var dataFunc = result.AsyncState as Func<PerformanceInfo>;
                // EndInvoke returns GetPerformanceInfo's result, or rethrows its exception into
                // the catch below.
                _performInfo = dataFunc.EndInvoke(result);
                _taskFinished = true;
            }
            catch
            {
                // A failed collection ends the wait too, with the figures of the last good one
                // (null when there was none).
                _taskFinished = true;
            }
        }

        /// <summary>
        /// 获取Fdms的服务器性能情况
        /// </summary>
        /// <returns></returns>
        private List<ServerPropertyInfo> GetServerPropInfos()
        {
            // The list always has three entries, in the order CPU, memory, disk. The CPU entry is
            // a default value when its counter could not be created.
            List<ServerPropertyInfo> serverPropInfos = new List<ServerPropertyInfo>();

            var cpuPropInfo = _cpuPerformer.GetTotalCpuUsage();
            serverPropInfos.Add(cpuPropInfo);

            var memoryPropInfo = _memoryPerformer.GetMemoryPropInfo();
            serverPropInfos.Add(memoryPropInfo);

            var diskPropInfo = _diskPerformer.GetDiskPropInfo();
            serverPropInfos.Add(diskPropInfo);

            return serverPropInfos;
        }


        /// <summary>
        /// 获取FDMS各个进程占用信息
        /// </summary>
        /// <returns></returns>
        private List<ProcessPerformInfo> GetProcessPerformInfos()
        {
            List<Task<ProcessPerformInfo>> performInfoTaskList = new List<Task<ProcessPerformInfo>>();
            List<ProcessPerformInfo> piList;
            //为每个进程及每个进程实例get性能信息
            foreach (var proc in RenviraProcessArr)
            {
                // Process.GetProcessesByName takes the name without ".exe"; a process that is not
                // running yields an empty array. Under Mono the programs run as "mono <exe>": they
                // are found by their exe's name (FindProcessesByName reads /proc, and uses
                // Process.GetProcessesByName where there is none), and a counter instance is named
                // "<pid>/<name>".
                var processArr = ExeLauncher.FindProcessesByName(proc).ToArray();
                // A program with no running process adds no task and no entry.
                if (processArr != null && processArr.Length != 0)
                {
                    for (int i = 0; i < processArr.Length; i++)
                    {
                        //进程实例名
                        string instanceName = ExeLauncher.IsMono ? processArr[i] + "/" + proc : proc;
                        //相同进程名的第i(i>0)个实例名由 进程实例名#i的形式表示
                        if (i != 0 && !ExeLauncher.IsMono)
                            instanceName = instanceName + "#" + i;
                        // instanceName is declared inside the loop body, so each lambda captures
                        // its own value rather than the last one.
                        var task = new Task<ProcessPerformInfo>(() =>
                        {
                            return GetInstancePerformInfo(instanceName);
                        });
                        task.Start();
                        performInfoTaskList.Add(task);
                    }
                }
            }
            var taskArr = performInfoTaskList.ToArray();
            //阻塞主线程
            Task.WaitAll(taskArr);
            piList = new List<ProcessPerformInfo>();
            // Results follow the order the tasks were created: by program in array order, then by
            // instance.
            foreach (var task in performInfoTaskList)
            {
                piList.Add(task.Result);
            }
            return piList;
        }

        private ProcessPerformInfo GetInstancePerformInfo(string instanceName)
        {
            if (instanceName == null || instanceName.Trim().Length == 0)
                return default(ProcessPerformInfo);
            ProcessPerformInfo info = new ProcessPerformInfo();
            info.ProcessName = instanceName;
            info.CpuUsage = _cpuPerformer.GetInstanceCpuUsage(instanceName);
            info.MemorySizeKb = _memoryPerformer.GetInstanceMemoryUsage(instanceName);
            // The memory rate needs the KB value read on the line before, so these two lines must
            // stay in this order.
            info.MemoryUsage = _memoryPerformer.CalMemoryUsageRate(info.MemorySizeKb);
            // All figures for one instance are read in sequence: about one second for CPU plus
            // about 50 ms each for memory, read and write.
            info.DiskReadRate = _diskPerformer.GetDiskReadRate(instanceName);
            info.DiskWriteRate = _diskPerformer.GetDiskWriteRate(instanceName);
            return info;
        }
    }

    /// <summary>
    /// 系统性能参数
    /// </summary>
    public class PerformanceInfo
    {
        public List<ServerPropertyInfo> ServerInfoList
        {
            get;set;
        }

        public List<ProcessPerformInfo> ProcessInfoList
        {
            get;set;
        }

        /// <summary>
        /// The lists are stored as they are given; server figures come first, process figures
        /// second.
        /// </summary>
        public PerformanceInfo(List<ServerPropertyInfo> serverInfoList,
            List<ProcessPerformInfo> processInfoList)
        {
            ServerInfoList = serverInfoList;
            ProcessInfoList = processInfoList;
        }
    }

    /// <summary>
    /// Each figure of one process instance, read by GetInstancePerformInfo. A field that is not set
    /// stays 0 or null.
    /// </summary>
    public struct ProcessPerformInfo
    {
        public string ProcessName
        {
            get;set;
        }

        public string DisplayName
        {
            get;set;
        }

        /// <summary>
        /// 该进程占用cpu的使用率
        /// </summary>
        public double CpuUsage
        {
            get;set;
        }

        /// <summary>
        /// 该进程占用内存大小(kb)
        /// </summary>
        public double MemorySizeKb
        {
            get;set;
        }

        /// <summary>
        /// 该进程占用内存使用率
        /// </summary>
        /// <returns></returns>
        public double MemoryUsage
        {
            get;set;
        }

        /// <summary>
        /// 该进程磁盘读取速度 kb/s
        /// </summary>
        /// <returns></returns>
        public double DiskReadRate
        {
            get;set;
        }

        public double DiskWriteRate
        {
            get;set;
        }
    }

    /// <summary>
    /// One server-wide entry. The CPU entry sets only PropertyName and UsageRate, so its sizes stay
    /// 0; only the disk entry sets RenviraSize.
    /// </summary>
    public struct ServerPropertyInfo
    {
        /// <summary>
        /// Type包括  Cpu,Memory,以及不同的磁盘盘符
        /// </summary>
        public string PropertyName
        {
            get; set;
        }

        /// <summary>
        /// 总大小 GB
        /// </summary>
        public double TotalSize
        {
            get; set;
        }

        /// <summary>
        /// 可用大小  GB
        /// </summary>
        public double AvailSize
        {
            get; set;
        }

        /// <summary>
        /// 使用百分比
        /// </summary>
        public double UsageRate
        {
            get; set;
        }

       
        /// <summary>
        /// FDMS占用磁盘空间
        /// </summary>
        public double RenviraSize
        {
            get; set;
        }   
    }
}
