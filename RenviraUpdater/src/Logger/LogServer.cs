/*
 * Runs a background thread that takes Log entries from Logger's shared queue and appends each one
 * to a per-owner daily text file in the Log folder. GetInstance makes the single instance, and
 * Instance returns null until GetInstance has been called. Start sets Running before it starts the
 * thread, because HandleLog leaves its loop as soon as Running is false. Stop clears the flag,
 * then aborts and drops the thread.
 */
using System.Linq;
using System.Threading;
using System.IO;

namespace RenviraUpdater.Logger
{
    /// <summary>
    /// 日志服务处理器（单件）
    /// </summary>
    public class LogServer
    {
        /// <summary>
        ///  日志服务唯一实例
        /// </summary>
        private static LogServer _logServer = null;

        /// <summary>
        /// 构造函数（屏蔽外部访问）
        /// </summary>
        private LogServer()
        {
            _procThd = new Thread(new ThreadStart(HandleLog));
            Running = false;
        }

        /// <summary>
        /// Creates the instance on the first call; later calls return the same object.
        /// </summary>
        public static LogServer GetInstance()
        {
            if (_logServer == null)
                _logServer = new LogServer();

            return _logServer;
        }

        /// <summary>
        /// 日志服务唯一对象
        /// </summary>
        public static LogServer Instance
        {
            get
            {
                return _logServer;
            }
        }

        /// <summary>
        ///  日志服务是否在运行
        /// </summary>
        public bool Running { get; private set; }

        /// <summary>
        /// 启动服务
        /// </summary>
        public void Start()
        {
            if (Running)
                return;

            // Stop discards any earlier thread, so the null check below builds a new one; a Thread
            // object can be started only once.
            Stop();

            try
            {
                if (_procThd == null)
                    _procThd = new Thread(new ThreadStart(HandleLog));

                Running = true;

                _procThd.Start();
            }
            catch { Running = false; }
        }

        /// <summary>
        /// 终止服务
        /// </summary>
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
        /// 日志处理线程
        /// </summary>
        private Thread _procThd = null;

        /// <summary>
        /// 判断和处理日志队列
        /// </summary>
        private void HandleLog()
        {
            // When the queue is empty it sleeps 1 ms and polls again.
            while (Running)
            {
                Log log = Logger.DeQueue();
                if (log == null)
                {
                    Thread.Sleep(1);
                    continue;
                }

                //处理日志
                Record(log);
            }
        }

        /// <summary>
        /// 写入日志文件
        /// </summary>
        /// <param name="log"></param>
        private void Record(Log log)
        {
            // The date and the owner in the name give one file per owner per day, named
            // differently from the files Logger.Trace writes.
            string filePath = Logger.GetLogPath() + "/" + Logger.GetCurrentDate() + "-" + log.Owner + ".txt";
            FileStream fs = null;
            StreamWriter sw = null;

            //判断文件是否存在
            if (File.Exists(filePath))
            {
                try
                {
                    fs = new FileStream(filePath, FileMode.Append);
                    sw = new StreamWriter(fs);
                    sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                }
                catch
                {
                    // A failed append falls back to Logger.Trace, which writes the content without
                    // the time prefix.
                    Logger.Trace(log.Owner, log.Content);//直接按照指定格式写入正式的日志文件中.
                }
            }
            else
            {
                fs = new FileStream(filePath, FileMode.Create);
                sw = new StreamWriter(fs);
                sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                sw.Flush();
            }
            if(sw!=null)
                sw.Close();
            if(fs!=null)
                fs.Close();
        }
    }
}
