/*
 * Runs one background thread that drains Logger's queue and appends each entry to a text file per
 * day and owner. GetInstance, Start and Stop are marked Synchronized, so calls to each are
 * serialized on the type or the instance. Start also acts as a watchdog: Logger calls it after
 * each enqueue, and it rebuilds the thread when the loop counter _gCount has stopped moving and
 * the thread is not alive. HandleLog increments _gCount on each pass and writes entries through
 * Record.
 */
using System.Linq;
using System.Threading;
using System.IO;
using BelsaRix.Maintain.Monitor;
using System.Reflection;
using System.Runtime.CompilerServices;
using BelsaRix.Modules.I18n;

namespace BelsaRix.Modules.Log
{
    public class LogServer : StatusMonitor
    {
        private static LogServer _logServer = null;

        public bool Running
        {
            get;
            private set;
        }
        /// <summary>
        /// Pass counter of HandleLog, kept between 1 and 10000. Start compares two readings taken 1
        /// ms apart to see whether the loop is moving.
        /// </summary>
        private int _gCount = 0;
        /// <summary>
        /// Counts consecutive Start calls that found no progress and no live thread.
        /// </summary>
        private int _gWaitCount = 0;
        private Thread _procThd = null;

        private LogServer()
        {
            _procThd = new Thread(HandleLog);
            Running = false;
            // Running is false here, so Start goes straight to Stop and starts a new thread.
            Start();
        }

        /// <summary>
        /// 获得LogServer的一个实例
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static LogServer GetInstance()
        {
            if (_logServer == null)
                _logServer = new LogServer();
            return _logServer;
        }

        /// <summary>
        /// 获得本单例对象
        /// </summary>
        public static LogServer Instance
        {
            get { return _logServer; }
        }

        /// <summary>
        /// 报告当前日志服务状态：启用和待处理日志数量
        /// </summary>
        /// <returns></returns>
        public ModuleStatus ReportStatus()
        {
            ModuleStatus moduleStatus = new ModuleStatus();
            moduleStatus.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            moduleStatus.ModuleName = LangHelper.GetLangByKey(null, "HS_LOG_SRV");//日志服务器
            moduleStatus.Enable = Running;
            moduleStatus.PendingSize = Logger.CountPending();
            return moduleStatus;
        }

        /// <summary>
        /// 运行中？
        /// </summary>
        /// <returns></returns>
        public bool InRunning()
        {
            return Running;
        }

        /// <summary>
        /// 强制启动
        /// </summary>
        /// <returns></returns>
        public bool ForceStart()
        {
            this.Start();
            return this.Running;
        }

        /// <summary>
        /// 强制停止
        /// </summary>
        /// <returns></returns>
        public bool ForceStop()
        {
            this.Stop();
            return !this.Running;
        }

        /// <summary>
        /// 开始读取日志缓存，写入本地日志文件
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start()
        {
            if (Running)
            {
                // A restart is considered only when _gCount did not change over 1 ms and the
                // thread is null or not alive. Any other result resets _gWaitCount and returns.
                int gCount = _gCount;
                Thread.Sleep(1);
                if (_gCount == gCount && (_procThd == null || !_procThd.IsAlive))
                { //如果到了这一步，重启进程
                    _gWaitCount++; //计数增长，当到一定程度再重置

                    // The 11th consecutive stalled check clears Running and falls through to the
                    // restart below; earlier ones return.
                    if (_gWaitCount > 10)
                    {
                        Running = false;
                        _gWaitCount = 0;
                    }
                    else
                        return;
                }
                else
                {
                    _gWaitCount = 0;//只要gCount增长了，计数清零
                    return;
                }
            }

            try
            {
                // Stop aborts and nulls the old thread, so a new Unstarted thread is built and
                // started.
                Stop();

                Running = true;
                if (_procThd == null)
                    _procThd = new Thread(HandleLog);

                if (_procThd.ThreadState == ThreadState.Unstarted
                    || _procThd.ThreadState == ThreadState.Stopped)
                    _procThd.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// 停止日志服务
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Stop()
        {
            Running = false;

            try
            {
                // When _procThd is already null, the NullReferenceException is absorbed; finally
                // nulls the field in every case.
                _procThd.Abort();

            }
            catch
            {

            }
            finally
            {
                _procThd = null;
            }
        }

        /// <summary>
        /// 处理log，写入本地日志文件
        /// </summary>
        private void HandleLog()
        {            
            while (Running)
            {
                //20160107 防止进程卡死，累计进入此方法的次数，在Start时检测（如果有变化说明进程没有卡死，继续，如果不变化则认为死锁，进行重置操作）st
                _gCount++;
                // After pass 10000 the counter goes back to 1, so it stays in int range.
                if(_gCount > 10000)
                    _gCount = 1;

                Log log = Logger.DeQueue();
                if (log == null)
                {
                    Thread.Sleep(1);
                    continue;
                }
                else
                    Record(log);
            }
            
        }


        /// <summary>
        /// 记录日志信息
        /// </summary>
        /// <param name="log"></param>
        private void Record(Log log)
        {
            // Same naming as Logger.LogRecord, so queued and direct entries for one owner and day
            // land in the same file.
            string strFilePath = Logger.GetLogPath() + "/" + Logger.GetCurrentDate() + "-" + log.Owner + ".txt";

            FileStream fs = null;
            StreamWriter sw = null;
            if (File.Exists(strFilePath))
            {
                //文件已存在，以追加方式写入

                try
                {
                    // FileMode.Append also creates the file if it was removed after the existence
                    // check.
                    fs = new FileStream(strFilePath, FileMode.Append);

                    sw = new StreamWriter(fs);

                    // Each line starts with the entry's CreateTime in brackets.
                    sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);
                }
                catch
                {
                    // On failure the entry goes back through Logger.Trace with metaModel false, so
                    // it is queued again if debugging is on and the WARN level passes.
                    Logger.Trace(log.Owner, log.Content);
                }

            }
            else
            {
                //文件还没有建立，直接写入
                try
                {
                    fs = new FileStream(strFilePath, FileMode.Create);

                    sw = new StreamWriter(fs);

                    sw.WriteLine("[" + log.CreateTime.ToString() + "]" + log.Content);

                    sw.Flush();
                }
                catch
                {
                    Logger.Trace(log.Owner, log.Content);
                }
            }

            // Writer and stream are closed in separate try blocks, so a failure closing one does
            // not skip the other.
            try
            {
                if (sw != null)
                    sw.Close();
            }
            catch
            {
            }

            try
            {
                if (fs != null)
                    fs.Close();
            }
            catch
            {
            }
        }
    }
}
