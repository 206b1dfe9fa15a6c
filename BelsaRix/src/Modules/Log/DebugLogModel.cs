/*
 * Indexes the debug log files of the "Log" folder that FileModel manages, grouped by creation
 * date, and serves lookup, reading and deletion of them. The constructor creates the FileModel and
 * fills LogFileDict at once through PrepareDebugLogs. The index therefore reflects the folder only
 * as it was at construction, and files added later need a new instance. Skip and GetLogFileByDate
 * read that index by a "yyyy-MM-dd" key. GetFilePath, GetFileContent and DeleteFile resolve names
 * against the log directory, or against the application root for the system log file.
 */
using BelsaRix.Config;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;


namespace BelsaRix.Modules.Log
{
    public class DebugLogModel
    {
        public const string SYSTEM_LOGS = "systemLogs.txt";//系统日志的缺省名
        

        /// <summary>
        /// 日志文件夹下的所有日志文件 {key=date(yyyy-MM-dd),value=files}
        /// </summary>
        public Dictionary<string, List<RenviraFile>> LogFileDict
        {
            get;
            private set;
        }

        private FileModel _fileModel = null;

        public DebugLogModel()
        {
            // Must exist before PrepareDebugLogs runs, because that method only adds into it.
            LogFileDict = new Dictionary<string, List<RenviraFile>>();

            //本地文件访问操作
            _fileModel = new FileModel(null, "Log");

            //生成文件日期字典（key=创建日期，value=list of files）
            PrepareDebugLogs();
        }

        /// <summary>
        /// 获得days天前的所有日志列表
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        public List<RenviraFile> Skip(int days)
        {
            string fileDate;
            DateTime dt = DateTime.Now;
            // days = 0 gives today's key and days = 1 gives yesterday's; a negative value looks
            // forward. The result is null when no file was indexed for that day.
            dt = dt.AddDays(-days);
            fileDate = dt.ToString("yyyy-MM-dd");
            return GetLogFileByDate(fileDate);
        }

        /// <summary>
        /// 删除某个日志文件
        /// </summary>
        /// <param name="fileName"></param>
        public void DeleteFile(string fileName)
        {
            string fileFullName = GetFilePath(fileName);
            if(File.Exists(fileFullName))
                File.Delete(fileFullName);
        }

        public string GetFilePath(string fileName)
        {
            // Any name that merely contains the system log name is resolved under the application
            // root. Every other name goes under the FileModel directory.
            if(fileName.Contains(SYSTEM_LOGS))
            {
                return HttpRuntime.AppDomainAppPath.ToString() + "/"+ fileName;
            }
            else
            {
                string dir = GetLogDir();
                return dir + "/" + fileName;
            }
        }

        /// <summary>
        /// 获得日志文件列表
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public List<RenviraFile> GetLogFileByDate(string date)
        {
            // Returns null, not an empty list, when nothing is indexed for the date, so callers
            // must check for null.
            if (LogFileDict == null || LogFileDict.Count == 0)
                return null;
            if (LogFileDict.Keys == null || !LogFileDict.Keys.Contains(date))
                return null;
            return LogFileDict[date];
        }

        /// <summary>
        /// 获取LOG文件内容
        /// </summary>
        /// <param name="fileName">日志文件名</param>
        /// <returns></returns>
        public string GetFileContent(string fileName)
        {
            // A blank name and a missing file both give null, so null does not tell the two cases
            // apart.
            if (fileName == null || fileName.Trim().Length == 0)
                return null;

            string content = null;
            string fullName = GetFilePath(fileName);
            if (File.Exists(fullName))
            {
                // The whole file is read as UTF-8 into memory.
                using (StreamReader r = new StreamReader(fullName, Encoding.UTF8))
                {
                    content = r.ReadToEnd();
                }
            }

            return content;
        }

        /// <summary>
        /// 生成Log集合（必须保证LogFileDict有效果长度！！！
        /// </summary>
        private void PrepareDebugLogs()
        {
            //获得文件夹，并将文件全部加入LogList
            string logDirectory = GetLogDir();

            DirectoryInfo logFileDic = new DirectoryInfo(logDirectory);

            RenviraFileList list = _fileModel.AllFileOfFolder(logFileDic);

            if(list == null || list.Count == 0)
                return;

            foreach (RenviraFile file in list)
            {
                // Every indexed file gets the fixed Owner "DebugLog" before it is grouped.
                file.Owner = "DebugLog";    //fake owner for compatibility
                // Files with a blank CreateTime are skipped. Text that DateTime.Parse cannot read
                // throws, and that exception leaves the constructor.
                string fileDate = GetFileDate(file.CreateTime);
                if (fileDate == null)
                {
                    continue;
                }

                //文件日期归类
                if (LogFileDict.Keys != null && LogFileDict.Keys.Contains(fileDate))
                    LogFileDict[fileDate].Add(file);
                else
                    LogFileDict.Add(fileDate, new List<RenviraFile>() { file });
            }
        }

        private string GetLogDir()
        {
            return _fileModel.CurrentDir;
        }

        /// <summary>
        /// 根据日志文件设置时间，获得所属的创建日期
        /// </summary>
        /// <param name="createTime"></param>
        /// <returns></returns>
        private string GetFileDate(string createTime)
        {
            if (createTime == null || createTime.Trim().Length == 0)
                return null;

            // Only the year-month-day part is kept, so all files created on the same day share one
            // key.
            return DateTime.Parse(createTime).ToString("yyyy-MM-dd");
        }

    }
}
