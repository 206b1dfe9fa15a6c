/*
 * Writes plain-text log files into a Log folder under the application's base directory.
 * Logger.Trace appends a line straight to <owner>_<yyyy-MM-dd>.txt on each call. LogServer runs a
 * background thread that polls Logger.DeQueue every millisecond and writes each Log it gets to
 * <date>-<owner>.txt with a timestamp, falling back to Trace when appending fails. The queue and
 * the LogServer instance are static and shared by every caller in the process.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace OverdueTracker.Logger
{
    public class Logger
    {
        /// <summary>
        /// Shared between DeQueue and CountPending; it is locked only while an item is being
        /// dequeued.
        /// </summary>
        private static Queue<Log> _logQueue = new Queue<Log>();

        public static string GetLogPath()
        {
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            string path = appPath + "/Log";
            if (!Directory.Exists(appPath))
            {
                Directory.CreateDirectory(appPath);
            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        /// <summary>
        /// Uses the current culture's short date with the slashes removed, so the digits and their
        /// order depend on that culture.
        /// </summary>
        public static string GetCurrentDate()
        {
            string date = DateTime.Now.ToShortDateString().ToString();
            date = date.Replace("/", "");
            return date;
        }

        /// <summary>
        /// 待处理日志打数量
        /// </summary>
        /// <returns></returns>
        public static int CountPending()
        {
            return _logQueue.Count;
        }

        /// <summary>
        /// Opens, appends to and closes the file on every call, creating it if it is absent; no
        /// timestamp is added to the line.
        /// </summary>
        public static void Trace(string owner, string message)
        {
            string temp = GetLogPath() + "/" + owner + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
            using (FileStream fs = new FileStream(temp, FileMode.Append))
            {
                using (StreamWriter writer = new StreamWriter(fs))
                {
                    writer.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// 用于反压队列
        /// </summary>
        /// <returns></returns>
        public static Log DeQueue()
        {
            // The Count check outside the lock makes the empty case cheap. If another thread
            // drains the queue in between, the lock and the catch still give null.
            if (_logQueue.Count == 0)
                return null;

            lock (_logQueue)
            {
                try
                {
                    return _logQueue.Dequeue();
                }
                catch
                { }
            }
            return null;
        }  
    }

    public class Log
    {
        public string Owner { set; get; }
        public string Content { set; get; }
        public DateTime CreateTime { set; get; }
        public Log()
        {
            CreateTime = DateTime.Now;
        }
    }

    public class LogServer
    {
        private static LogServer _logServer = null;

       

        /// <summary>
        /// Also serves as the loop flag of HandleLog, so clearing it ends the thread after its
        /// current pass.
        /// </summary>
        public bool Running { get; private set; }

        private Thread _procThd = null;
        #region Single Tone
        private LogServer()
        {
            _procThd = new Thread(new ThreadStart(HandleLog));
            Running = false;
        }

        /// <summary>
        /// Creates the instance on the first call; Instance stays null until this has run.
        /// </summary>
        public static LogServer GetInstance()
        {
            if (_logServer == null)
                _logServer = new LogServer();
            return _logServer;
        }

        public static LogServer Instance
        {
            get
            {
                return _logServer;
            }
        } 
        #endregion

        /// <summary>
        /// Stop first aborts and drops any previous thread, and a new Thread is then created
        /// because a Thread object can be started only once. If starting throws, Running goes back
        /// to false.
        /// </summary>
        public void Start()
        {
            if (Running)
                return;
            
            Stop();
            try
            {
                if (_procThd == null)
                    _procThd = new Thread(new ThreadStart(HandleLog));
                Running = true;
                _procThd.Start();
            }
            catch
            { Running = false; }
        }

        public void Stop()
        {
            Running = false;
            if (_procThd != null)
            {
                _procThd.Abort();
                _procThd = null;
            }
        }

        /// <summary>
        /// Sleeps 1 ms whenever the queue is empty, and writes records one at a time in queue
        /// order.
        /// </summary>
        private void HandleLog()
        {
            while (Running)
            {
                Log log = Logger.DeQueue();
                if (log == null)
                {
                    Thread.Sleep(1);
                    continue;
                }
                Record(log);
            }
        }

        /// <summary>
        /// The timestamp uses DateTime's default formatting. When the file exists but cannot be
        /// opened for append, the entry goes through Trace to the other file naming instead;
        /// creating a new file has no such fallback.
        /// </summary>
        private void Record(Log log)
        {
            string path = Logger.GetLogPath() + "/" + Logger.GetCurrentDate() + "-" + log.Owner + ".txt";
            FileStream fs = null;
            StreamWriter writer = null;

            if (File.Exists(path))
            {
                try
                {
                    fs = new FileStream(path, FileMode.Append);
                    writer = new StreamWriter(fs);
                    writer.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                }
                catch
                {
                    Logger.Trace(log.Owner, log.Content);
                }
            }
            else
            {
                fs = new FileStream(path, FileMode.Create);
                writer = new StreamWriter(fs);
                writer.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                writer.Flush();
            }

            if (writer != null)
                writer.Close();

            if (fs != null)
                fs.Close();
            
        }
    }
}
#pragma warning restore 1591
