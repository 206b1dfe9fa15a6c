#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

#endregion

namespace MiraLin.Logger
{
    /// <summary>
    /// Static facade for file logging; ordinary entries go through a shared queue drained by the
    /// LogServer thread, important ones are written on the caller's thread.
    /// </summary>
    public class Logger
    {
        // 日志队列
        private static Queue<Log> _logQueue = new Queue<Log>();

        /// <summary>
        ///   Get log path.
        /// </summary>
        /// <returns> Log path. </returns>
        public static string GetLogPath()
        {
            // Stays null if both lookups fail, so the path then becomes the bare relative folder
            // name.
            string basePath = null;
            try
            {
                // Throws outside an ASP.NET host, which is why the app domain base directory is
                // the fallback.
                basePath = HttpRuntime.AppDomainAppPath.ToString();
            }
            catch
            {
                try
                {
                    basePath = AppDomain.CurrentDomain.BaseDirectory;
                }
                catch
                {
                    // 暂时不做处理
                }
            }

            // Concatenated without a separator, so this relies on the base path already ending in
            // a directory separator.
            var resourcePath = basePath + "RENVIRA_FILES";
            var logPath = resourcePath + "/Log";

            // Both levels are created here so the caller can open a file under the returned path
            // directly.
            if (!Directory.Exists(resourcePath))
            {
                Directory.CreateDirectory(resourcePath);
            }

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            return logPath;
        }

        /// <summary>
        ///   Get current date.
        /// </summary>
        /// <returns> Current date. </returns>
        public static string GetCurrentDate()
        {
            // Culture-dependent short date with slashes removed; it becomes the file name prefix,
            // so one log file per owner per day.
            return DateTime.Now.ToShortDateString().ToString().Replace("/", "");
        }

        /// <summary>
        ///   Trace.
        /// </summary>
        /// <param name="owner"> Log owner. </param>
        /// <param name="message"> Log message. </param>
        /// <param name="important"> If true It is important log. </param>
        public static void Trace(string owner, string message, bool important = false)
        {
            var log = new Log();
            log.Owner = owner;
            log.Content = message;
            // Important entries bypass the queue and are written synchronously; Record takes
            // turns with the background thread.
            if (important)
            {
                LogServer.GetInstance().Record(log);
            }
            else
            {
                lock (_logQueue)
                {
                    _logQueue.Enqueue(log);
                }

                // Called on every enqueue; Start returns at once once the server reports running.
                LogServer.GetInstance().Start();
            }
        }

        /// <summary>
        ///   Dequeue log.
        /// </summary>
        /// <returns> Log. </returns>
        public static Log DeQueue()
        {
            // Count is read outside the lock, so the check can race with another dequeue.
            if (_logQueue.Count == 0) return null;
            lock (_logQueue)
            {
                return _logQueue.Dequeue();
            }
        }
    }
}
