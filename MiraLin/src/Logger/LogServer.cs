#region

using System.IO;
using System.Threading;

#endregion

namespace MiraLin.Logger
{
    /// <summary>
    /// Singleton that owns the background thread draining Logger's queue into daily per-owner text
    /// files.
    /// </summary>
    public class LogServer
    {
        //  单例对象
        private static LogServer _logServer = null;

        //  进程线程
        private Thread _procThd = null;

        //  同步对象
        private static readonly object _syncRoot = new object();

        //  写日志文件的同步对象
        private static readonly object _recordRoot = new object();

        /// <summary>
        ///   Initializes a new instance of the <see cref="LogServer" /> class.
        /// </summary>
        private LogServer()
        {
            _procThd = new Thread(HandleLog);
            Running = false;
        }

        /// <summary>
        ///   Get an instance.
        /// </summary>
        /// <returns> The instance. </returns>
        public static LogServer GetInstance()
        {
            // Lazy creation under a lock so only one instance is ever built.
            lock (_syncRoot)
            {
                if (_logServer == null) _logServer = new LogServer();
                return _logServer;
            }
        }

        /// <summary>
        ///   Start this instance.
        /// </summary>
        public void Start()
        {
            lock (_syncRoot)
            {
                // The lock and the Running flag guard against starting twice.
                if (Running) return;
                // Discards the thread made in the constructor so a fresh one is always created below,
                // since a started thread cannot be started again.
                Stop();

                try
                {
                    if (_procThd == null)
                        _procThd = new Thread(HandleLog);
                    // Set before Start; HandleLog loops only while this is true.
                    Running = true;
                    _procThd.Start();
                }
                catch
                {
                    // Reset so a later call can start again.
                    Running = false;
                }
            }
        }

        /// <summary>
        ///   Stop this instance.
        /// </summary>
        public void Stop()
        {
            // Clearing the flag first lets the loop end on its own before the abort.
            Running = false;
            if (_procThd != null)
            {
                _procThd.Abort();
                _procThd = null;
            }
        }

        /// <summary>
        ///   Handle log.
        /// </summary>
        private void HandleLog()
        {
            // Polls the queue; when empty it sleeps one millisecond rather than blocking on a
            // signal.
            while (Running)
            {
                // 从日志队列中获取一个日志对象
                var log = Logger.DeQueue();

                if (log == null)
                {
                    Thread.Sleep(1);
                    continue;
                }

                // 记录日志
                Record(log);
            }
        }

        /// <summary>
        ///   Record log to local.
        /// </summary>
        /// <param name="log"> The log. </param>
        public void Record(Log log)
        {
            // Important entries are written on the caller's thread, so one file is opened by one
            // writer at a time.
            lock (_recordRoot)
            {
                // File name is date, dash, owner, e.g. owner "dev" on a date printed as 3/5/2024 gives
                // "352024-dev.txt".
                var logPath = Logger.GetLogPath() + "/" + Logger.GetCurrentDate() + "-" + log.Owner + ".txt";
                FileStream fs = null;
                StreamWriter sw = null;
                // 判断日志文件是否存在
                if (File.Exists(logPath))
                {
                    fs = new FileStream(logPath, FileMode.Append);
                    sw = new StreamWriter(fs);
                    sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                }
                else
                {
                    fs = new FileStream(logPath, FileMode.Create);
                    sw = new StreamWriter(fs);
                    sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                    sw.Flush();
                }
                // Closing the writer flushes it, which covers the append branch that has no explicit
                // Flush.
                sw.Close();
                fs.Close();
            }
        }
        /// <summary>
        ///   Get or set running state.
        /// </summary>
        /// <value> 
        ///   If true server running else not.
        /// </value>
        public bool Running { get; private set; }
    }
}
