/*
 * Entry point for text logging. With metaModel true, Trace writes straight to the dated file on
 * the caller's thread. Otherwise it queues a Log, but only when debugging is enabled in the system
 * configuration and the level passes the configured threshold, and then makes sure LogServer is
 * running. LogServer drains the queue through DeQueue. GetLogPath and GetCurrentDate build the
 * file location that LogServer.Record also uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Security.Permissions;
using BelsaRix.Config;
using BelsaRix.Modules.Network;


namespace BelsaRix.Modules.Log
{
    public class Logger
    {
        /// <summary>
        /// 请求缓存队列（数据操作不至于太频繁）
        /// 单写多读模式
        /// </summary>
        private static Queue<Log> _logQueue = new Queue<Log>();

        /// <summary>
        /// 获取当前目录下的日志文件路径
        /// 当目录下没有FDMS_FILES/Log文件夹时自动创建
        /// </summary>
        /// <returns></returns>
        public static string GetLogPath()
        {
            // Both "RENVIRA_FILES" and its "Log" subfolder under the application root are created
            // on any call that finds them missing.
            string renviraInstallPath = HttpRuntime.AppDomainAppPath.ToString() + "RENVIRA_FILES";
            string strLogPath = renviraInstallPath + "/Log";
            if (!Directory.Exists(renviraInstallPath))
            {
                Directory.CreateDirectory(renviraInstallPath);
            }

            if (!Directory.Exists(strLogPath))
            {
                Directory.CreateDirectory(strLogPath);
            }

            return strLogPath;
        }

        /// <summary>
        /// 获取当前日期
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentDate()
        {
            // Uses the current culture's short date with slashes removed, so the file name depends
            // on the server culture. Slash-separated dates become digits only; other separators
            // such as '-' or '.' stay.
            string date = DateTime.Now.ToShortDateString().ToString();
            date = date.Replace("/", "");

            return date;
        }

        /// <summary>
        /// 待处理日记数
        /// </summary>
        /// <returns></returns>
        public static int CountPending() { return _logQueue.Count; }

        /// <summary>
        /// 记录错误信息到日志文件中默认直接打印不写入文件
        /// st 20120518 level: trace info warn error fatal
        /// </summary>
        /// <param name="owner">拥有者</param>
        /// <param name="message">错误信息</param>
        public static void Trace(string owner, string message, LogType logType)
        {
            // Forwards with metaModel false, so this overload always takes the queued path.
            Trace(owner, message, false, logType);
        }

        /// <summary>
        /// 记录错误信息到日志文件中
        /// </summary>
        /// <param name="owner">拥有者</param>
        /// <param name="message">错误信息</param>
        /// <param name="metaModel">错误类型</param>
        public static void Trace(string owner, string message, bool metaModel = false, LogType logType = LogType.WARN)
        {
            // The direct path skips the DebugEnable and level checks.
            if (metaModel)
            {
                LogRecord(owner, message);//记录到文件
            }
            else
            {
                // Entries are dropped unless DebugEnable is set and logType is not below
                // config.LType, compared as enum values.
                SystemConfig config = NetworkUtil.GetSystemConfig();
                if (!config.DebugEnable)
                    return;

                //LevelSetting 20120518 st
                if (logType < config.LType)
                    return;

                Log log = new Log();
                log.Owner = owner;
                log.Content = message;

                lock (_logQueue)
                {
                    _logQueue.Enqueue(log);
                }

                // Besides starting the server, Start checks for a stalled worker thread.
                LogServer.GetInstance().Start();
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="message"></param>
        private static void LogRecord(string owner, string message)
        {
             // The timestamp here is DateTime.Now at write time, not a Log's CreateTime.
             string strFilePath = GetLogPath() + "/" + GetCurrentDate() + "-" + owner + ".txt";

            FileStream fs = null;
            StreamWriter sr = null;
            if (File.Exists(strFilePath))
            {
                try
                {
                    //此种方式写入文件不会覆盖文件原来内容，缺点是 无法判定文件大小
                    fs = new FileStream(strFilePath, FileMode.Append);

                    //成功写入文件，否则将记录仅仅记录到系统控制台
                    sr = new StreamWriter(fs);

                    sr.WriteLine("[" + DateTime.Now + "]" + message);
                }
                catch
                {
                    // If appending fails, the message goes to the console instead of the file.
                    Console.WriteLine(owner + " " + message);
                }
            }
            else
            {
                // FileStream 将会覆盖原文件
                fs = new FileStream(strFilePath, FileMode.Create);

                //成功写入文件，否则将记录仅仅记录到系统控制台
                sr = new StreamWriter(fs);

                sr.WriteLine("[" + DateTime.Now + "]" + message);

                sr.Flush();
            }

            if (sr != null)
                sr.Close();

            if (fs != null)
                fs.Close();
        }

        /// <summary>
        /// 获得一条未读日志
        /// </summary>
        /// <returns></returns>
        public static Log DeQueue()
        {
            // Returns null when the queue is empty, and also when Dequeue throws.
            if (_logQueue.Count == 0)
                return null;

            lock (_logQueue)
            {
                try
                {
                    return _logQueue.Dequeue();
                }
                catch
                {

                }

                return null;
            }
        }

    }
}
