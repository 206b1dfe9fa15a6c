/*
 * Reports disk figures for the server and for its processes. For the server, it gives the size,
 * free space and usage of the drive that holds the web application's root, plus the space that
 * root's directory tree takes. For each process, it gives read and write rates. The constructor
 * fixes the root directory and the drive name once. GetDiskPropInfo matches the drive by name in
 * CalDiskSizeInfo and walks the tree recursively in CalDirSize. Rates are the average of COUNT
 * counter samples taken INTERVAL ms apart. Under /proc, a rate is the difference of two io
 * readings taken over the same span.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;

namespace BelsaRix.Maintain.Performance
{
    public class DiskPerformer:BasicPerformer
    {
        /// <summary>
        /// The drive name is matched as a substring of DriveInfo.Name and is reported as the disk's
        /// PropertyName.
        /// </summary>
        private string _rootDiskName = null;

        private string _renviraRootDir = null;

        public DiskPerformer()
        {
            // This is the physical root directory of the hosting web application, as given by the
            // ASP.NET runtime.
            _renviraRootDir = HttpRuntime.AppDomainAppPath.ToString();
            // With a path like "C:\App\" the first segment, "C:", becomes the drive name that
            // CalDiskSizeInfo matches; a path without backslashes (Mono) takes its root, "/".
            var spArr = _renviraRootDir.Split(new char[] { '\\'}, 
                StringSplitOptions.RemoveEmptyEntries);
            if (spArr != null && spArr.Length > 1)
            {
                _rootDiskName = spArr[0];
            }
            else
            {
                // A bare drive root such as "C:\" splits into one segment and lands here, where
                // GetDirectoryRoot returns "C:\".
                _rootDiskName = Directory.GetDirectoryRoot(_renviraRootDir);
            }     
        }

        public ServerPropertyInfo GetDiskPropInfo()
        {
            var diskPropInfo = new ServerPropertyInfo();
            diskPropInfo.PropertyName = _rootDiskName;
            var sizeInfoTuple = CalDiskSizeInfo();
            //fdms本身的占用空间
            diskPropInfo.RenviraSize = Math.Round(CalDirSize(_renviraRootDir) / 1024 / 1024 / 1024, 2);
            diskPropInfo.TotalSize = Math.Round(sizeInfoTuple.Item1 / 1024 / 1024 / 1024, 2);
            diskPropInfo.AvailSize = Math.Round(sizeInfoTuple.Item2 / 1024 / 1024 / 1024, 2);
            // With a 500 GB total and 125 GB free, the result is (1 - 0.25) * 100 = 75.
            diskPropInfo.UsageRate = Math.Round((1 - sizeInfoTuple.Item2 / sizeInfoTuple.Item1) * 100, 2);
            return diskPropInfo;
        }

        /// <summary>
        /// 获取磁盘读取速度  单位:kb/s
        /// </summary>
        /// <returns></returns>
        public double GetDiskReadRate(string instanceName)
        {
            if (instanceName == null || instanceName.Trim().Length == 0)
                return 0;
            if (FromProc)
                return ProcIoRate(instanceName, "rchar");
            var counter = GetPerformCounter("Process", "IO Read Bytes/sec", instanceName);
            if (counter != null)
            {
                float result = 0;
                // Five samples are taken 10 ms apart and averaged; a sum of 512,000 bytes/s over
                // the five gives 512000 / 5 / 1024 = 100 KB/s.
                for (int i = 0; i < COUNT; i++)
                {
                    result += (float)counter.NextValue();
                    Thread.Sleep(INTERVAL);
                }
                //kb/s
                return Math.Round(result / COUNT / 1024, 2);
            }
            return 0;
        }

        public double GetDiskWriteRate(string instanceName)
        {
            if (instanceName == null || instanceName.Trim().Length == 0)
                return 0;
            if (FromProc)
                return ProcIoRate(instanceName, "wchar");
            var counter = GetPerformCounter("Process", "IO Write Bytes/sec", instanceName);
            if (counter != null)
            {
                float result = 0;
                for (int i = 0; i < COUNT; i++)
                {
                    result += (float)counter.NextValue();
                    Thread.Sleep(INTERVAL);
                }
                //kb/s
                return Math.Round(result / COUNT / 1024, 2);
            }
            return 0;
        }

        /// <summary>
        /// Under Mono the I/O counters read 0: the bytes a process read or wrote (/proc io, all
        /// I/O as the counters count it) over the same sampling time, in KB/s.
        /// </summary>
        private double ProcIoRate(string instanceName, string key)
        {
            string file = ProcDir(instanceName) + "/io";
            float before = ProcValue(file, key);
            // The wait is COUNT * INTERVAL = 50 ms, the same total time the counter path spends
            // sampling.
            Thread.Sleep(COUNT * INTERVAL);
            // The byte difference is scaled to one second and then to KB. A rise of 51,200 bytes
            // in 50 ms gives 51200 * 1000 / 50 / 1024 = 1000 KB/s.
            return Math.Round((ProcValue(file, key) - before) * 1000 / (COUNT * INTERVAL) / 1024, 2);
        }
        /// <summary>
        /// 计算系统磁盘总空间
        /// </summary>
        /// <returns></returns>
        public float GetTotalDiskSizeKb()
        {
            float diskSizeKb = 0;
            var driverArray = DriveInfo.GetDrives();
            if (driverArray != null && driverArray.Length != 0)
            {
                foreach (var driver in driverArray)
                {
                    // Drives that are not ready, such as an empty optical drive, are skipped
                    // because reading their TotalSize throws.
                    if (driver.IsReady)
                        //总空间大小
                        diskSizeKb += driver.TotalSize / 1024;
                }
            }
            return diskSizeKb;
        }

        /// <summary>
        /// 计算磁盘总大小和可用空间
        /// </summary>
        /// <returns></returns>
        private Tuple<float, float> CalDiskSizeInfo()
        {
            var driveInfoArray = DriveInfo.GetDrives();
            if (driveInfoArray != null && driveInfoArray.Length != 0)
            {
                foreach (var driveInfo in driveInfoArray)
                {
                    // The first drive whose name contains the root name wins, so "C:" matches
                    // "C:\". With "/", the first drive listed is taken, because every mount-point
                    // name contains "/".
                    if (driveInfo.Name.Contains(_rootDiskName))
                    {
                        // Item1 is the total in bytes. Item2 is TotalFreeSpace, which is all free
                        // bytes on the drive and ignores per-user quotas.
                        return new Tuple<float, float>(driveInfo.TotalSize, driveInfo.TotalFreeSpace);
                    }
                }
            }
            return null;
        }    

        /// <summary>
        /// 计算文件夹占用空间
        /// </summary>
        /// <param name="dirPath"></param>
        /// <returns></returns>
        private float CalDirSize(string dirPath)
        {
            // A missing directory counts as 0 bytes, so an absent root gives a RenviraSize of 0.
            if (!Directory.Exists(dirPath))
                return 0;
            float dirSize = 0;
            DirectoryInfo directoryInfo = new DirectoryInfo(dirPath);
            FileInfo[] fileArray = directoryInfo.GetFiles();
            if (fileArray != null && fileArray.Length != 0)
            {
                for (int i = 0; i < fileArray.Length; i++)
                {
                    dirSize += fileArray[i].Length;
                }
            }
            var subDirArray = directoryInfo.GetDirectories();
            if (subDirArray != null && subDirArray.Length != 0)
            {
                for (int i = 0; i < subDirArray.Length; i++)
                {
                    // Each subdirectory's total comes from a recursive call, so the sum covers the
                    // whole tree below dirPath.
                    dirSize += CalDirSize(subDirArray[i].FullName);
                }
            }
            return dirSize;
        }
    }
}
