using System.IO;
using System.Threading;
using SolmeRo.NORVEVO;

namespace SolmeRo.Log
{
    public class LogServer
    {
        public bool Running { get; private set; }

        private static LogServer _logServer = null;
        private Thread _procThd = null;

        private LogServer()
        {
            _procThd = new Thread(new ThreadStart(HandleLog));
            Running = false;
        }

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
            {
            }
        }

        public void Stop()
        {
            Running = false;
            if (_procThd != null)
            {
                //终止线程的执行
                _procThd.Abort();
                _procThd = null;
            }
        }

        /*********************private methods*********************/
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

        private void Record(Log log)
        {
            #region prepare file name
            string fullName = Logger.GetLogPath() + "/" + Logger.GetCurrentDate() + "-" + log.Owner + ".txt";
            #endregion

            /****************即使文件不存在，也要确保文件已经存在了，才能更新文件内容******************/
            FileStream fs = null;
            StreamWriter sw = null;
            #region 更新文件
            if (File.Exists(fullName))
            {
                try
                {
                    fs = new FileStream(fullName, FileMode.Append);
                    sw = new StreamWriter(fs);
                    sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                }
                catch
                {
                    Logger.Trace(log.Owner, log.Content);
                }
            }
            else
            {
                fs = new FileStream(fullName, FileMode.Create);
                sw = new StreamWriter(fs);
                sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                sw.Flush();
            }
            #endregion

            if (sw != null)
                sw.Close();
            if (fs != null)
                fs.Close();
        }
    }
}
