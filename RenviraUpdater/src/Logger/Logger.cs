/*
 * Holds the shared queue of pending Log entries that LogServer drains. It also has helpers that
 * build the Log folder path and a date string, and one that writes a line straight to a file.
 * Trace bypasses the queue and appends at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace RenviraUpdater.Logger
{
    /// <summary>
    /// 日志处理引擎
    /// </summary>
    public class Logger
    {
        /// <summary>
        ///  待处理日志缓存队列
        /// </summary>
        private static Queue<Log> _logQueue = new Queue<Log>();

        /// <summary>
        /// 获取日志目录
        /// </summary>
        /// <returns></returns>
        public static string GetLogPath()
        {
            // Creates the application base directory and its Log subfolder when they are missing,
            // so callers can open files there without checking.
            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            string pathName = basePath + "/Log";

            if (!Directory.Exists(basePath))
                Directory.CreateDirectory(basePath);

            if (!Directory.Exists(pathName))
                Directory.CreateDirectory(pathName);

            return pathName;
        }

        /// <summary>
        /// 获取当前日期
        /// </summary>
        /// <returns></returns>
        public static string GetCurrentDate()
        {
            // Culture-dependent short date with each '/' removed; other separators such as '-' or
            // '.' are kept.
            string day = DateTime.Now.ToShortDateString().ToString();
            day = day.Replace("/", "");
            return day;
        }

        /// <summary>
        /// 获取待处理的日志数目
        /// </summary>
        /// <returns></returns>
        public static int CountPending()
        {
            return _logQueue.Count;
        }

        /// <summary>
        /// 直接写日志文件
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="message"></param>
        public static void Trace(string owner, string message)
        {
            // Names the file owner_yyyy-MM-dd.txt; FileMode.Append creates it when absent, and the
            // using blocks close it after each line.
            string filePath = GetLogPath() + "\\" + owner + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";

            using (FileStream fileStream = new FileStream(filePath, FileMode.Append))
            {
                using (StreamWriter write = new StreamWriter(fileStream))
                {
                    write.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// 出队列
        /// </summary>
        /// <returns></returns>
        public static Log DeQueue()
        {
            // The count is read outside the lock, so another reader may empty the queue first; the
            // catch turns that case into a null return.
            if (_logQueue.Count == 0)
                return null;

            lock (_logQueue)
            {
                try
                {
                    return _logQueue.Dequeue();
                }
                catch { }
                return null;
            }
        }
    }
}
