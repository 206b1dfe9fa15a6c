/*
 * Holds a static queue of device log lines between the code that receives them and EgsLogServer's
 * reader thread. NewEgsLog checks its input, enqueues under a lock and then makes sure the server
 * is running. DeQueue is the consumer side and returns null instead of blocking when the queue is
 * empty.
 */
using System;
using System.Collections.Generic;


namespace BelsaRix.Modules.Log
{
    public class EgsLogger
    {
        /// <summary>
        /// 请求缓存队列（数据操作不至于太频繁）
        /// 单写多读模式
        /// </summary>
        private static Queue<EgsLog> _egslogQueue = new Queue<EgsLog>();
        private const int MAX_PENDING = 1000000;

        /// <summary>
        /// 新建一条日志
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="logContent"></param>
        public static void NewEgsLog(string mac, string logContent)
        {
            // A null or blank MAC or content is ignored.
            if (mac == null || mac.Trim().Length == 0 || logContent == null || logContent.Trim().Length == 0)
                return;

            // Once more than MAX_PENDING lines are waiting, new lines are dropped without notice.
            if (_egslogQueue.Count > MAX_PENDING)
                return;

            lock (_egslogQueue)
            {
                EgsLog egslog = new EgsLog();
                egslog.Mac = mac;
                egslog.LogContent = logContent;
                _egslogQueue.Enqueue(egslog);
            }

            // Restarts a stopped server; when it is running, Start returns immediately.
            EgsLogServer.GetInstance().Start();
        }

        public static int CountPending()
        {
            return _egslogQueue.Count;
        }

        /// <summary>
        /// 获得一条未读日志
        /// </summary>
        /// <returns></returns>
        public static EgsLog DeQueue()
        {
            lock (_egslogQueue)
            {
                //检查队列是否为空
                if (_egslogQueue.Count == 0)
                {
                    // Null lets HandleLog sleep briefly and poll again.
                    return null;
                }

                //返回一个历史日志
                return _egslogQueue.Dequeue();
            }
        }
    }
}
