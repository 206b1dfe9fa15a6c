using System;
using System.Collections.Generic;

namespace SolmeRo.Log
{
    public class Logger
    {
        private static Queue<Log> _logQueue = new Queue<Log>();

        public static string GetLogPath()
        {
			string basePath = AppDomain.CurrentDomain.BaseDirectory;
			string logPath = basePath + "Log";

			if (!System.IO.Directory.Exists(basePath))
			{
				System.IO.Directory.CreateDirectory(basePath);
			}


			if (!System.IO.Directory.Exists(logPath))
			{
				System.IO.Directory.CreateDirectory(logPath);
			}

			return logPath;
        }

        public static string GetCurrentDate()
        {
            string date = DateTime.Now.ToShortDateString().ToString();
            // Slashes are removed so the date can go in a file name. The result depends on the
            // current culture.
            date = date.Replace("/", "");
            return date;
        }

        public static int CountPending()
        {
            // Read without the lock, so the count is only a snapshot.
            return _logQueue.Count;
        }

        public static void Trace(string owner, string message)
        {
            Log log = new Log();
            log.Owner = owner;
            log.Content = message;

            lock (_logQueue)
            {
                _logQueue.Enqueue(log);
            }

            // Runs on every trace, so the log server is started on demand.
            LogServer.GetInstance().Start();
        }

        public static Log DeQueue()
        {
            // This check is done without the lock. The locked catch still covers a queue that was
            // emptied in between.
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
