/*
 * Runs a producer-consumer queue. Callers Enqueue items from any thread, and a single background
 * thread started by the constructor dequeues them in FIFO order and hands each one to
 * OnTaskDequeue. When the queue is empty, the worker calls OnTaskFinished and then blocks on an
 * AutoResetEvent until Enqueue signals it. Stop and the finalizer close the event and abort the
 * worker. After that, Enqueue silently drops items because the event field is null.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Security;

namespace BelsaRix
{
	/// <summary>
	///     消息队列处理机制
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class QueueSyncTaskUtility<T> where T : class
	{
		#region fields

		#region members

		/// <summary>
		///     消息队列
		/// </summary>
		private ConcurrentQueue<T> msgQueue;

		/// <summary>
		///     处理消息线程
		/// </summary>
		private Thread msgProcessThread;

		/// <summary>
		///     线程同步锁
		/// </summary>
		private AutoResetEvent msgResetEvent;

        /// <summary>
		///     消息出队后执行的委托函数
		/// </summary>
		public Action<T> OnTaskDequeue;

        /// <summary>
		///     处理完所有任务要执行的操作
		/// </summary>
		public Action OnTaskFinished;

        #endregion members

        #endregion

        #region properties

        /// <summary>
		///     获取队列消息数量
		/// </summary>
		public int Count
        {
            // Returns 0 once the finalizer has cleared the queue. The value can be stale at once,
            // because other threads enqueue and dequeue concurrently.
            get { return this.msgQueue != null ? this.msgQueue.Count : 0; }
        }

        #endregion

        #region constructor

        /// <summary>
		///     构造函数
		/// </summary>
		public QueueSyncTaskUtility()
        {
            // Init starts the worker immediately. It finds the queue empty, calls OnTaskFinished
            // if that is already set, and waits.
            this.Init();
        }

        /// <summary>
		///     析构函数
		/// </summary>
		~QueueSyncTaskUtility()
        {
            // Same teardown as Stop, except that the queue is set to null, so Count then reports
            // 0.
            if (this.msgResetEvent != null)
            {
                this.msgResetEvent.Close();
                this.msgResetEvent.Dispose();
                this.msgResetEvent = null;
            }

            DestroyThread();
            this.msgQueue = null;
        }

        #endregion

        #region method

        /// <summary>
        ///     初始化队列对象
        /// </summary>
        private void Init()
        {
            // 初始化等待锁
            this.msgResetEvent = new AutoResetEvent(false);

            // 初始化消息队列
            this.msgQueue = new ConcurrentQueue<T>();

            // 初始化接受消息线程
            this.msgProcessThread = new Thread(OnDataReceived) { IsBackground = true };
            // IsBackground lets the process exit while the worker is blocked in WaitOne.
            this.msgProcessThread.Start();
        }

        /// <summary>
        ///     消息入队
        /// </summary>
        public void Enqueue(T dataItem)
		{
			// A null event means Stop or the finalizer has run, and the item is discarded without
			// error. The item is queued before Set, so the woken worker sees it.
			if(this.msgResetEvent != null)
			{
				// 添加消息入队
				this.msgQueue.Enqueue(dataItem);

				// 运行线程处理数据
				this.RunTask();
			}
		}

        /// <summary>
        ///     停止线程
        /// </summary>
        public void Stop()
        {
            if (this.msgResetEvent != null)
            {
                this.msgResetEvent.Close();
                this.msgResetEvent.Dispose();
                this.msgResetEvent = null;
            }

            DestroyThread();
            // Pending items are discarded. Nothing restarts the worker, and Enqueue ignores new
            // items because the event is now null.
            this.msgQueue = new ConcurrentQueue<T>();
        }

        /// <summary>
        ///     接受数据回调方法
        /// </summary>
        private void OnDataReceived()
        {
            T dataItem = default(T);

            // The loop has no exit of its own. It ends only when DestroyThread aborts the thread.
            while (true)
            {
                // Example: with three items queued, three passes handle them in order, and the
                // fourth pass finds the queue empty and takes the else branch.
                if (false == this.msgQueue.IsEmpty)
                {
                    // 获取队列里的消息，没获取到不操作
                    if (this.msgQueue.TryDequeue(out dataItem))
                    {
                        // OnTaskDequeue must be assigned before the first Enqueue, because it is
                        // called without a null check. An exception thrown from it is logged and
                        // the worker thread goes on with the next item.
                        try
                        {
                            this.OnTaskDequeue(dataItem);
                        }
                        catch (Exception ex)
                        {
                            NLogLogger.Instance.Error(ex);
                        }
                    }
                }
                else
                {
                    // Runs on the worker thread each time the queue is found empty, including at
                    // startup and after every drained batch.
                    if (null != this.OnTaskFinished)
                    {
                        this.OnTaskFinished();
                    }

                    // 暂停线程
                    this.PauseTask();
                }
            }
        }


        /// <summary>
        ///     运行线程
        /// </summary>
        private void RunTask()
        {
            // Wakes the worker if it waits in PauseTask. If the worker is still draining, the
            // event stays set, so its next WaitOne returns at once and it rechecks the queue.
            // Several Sets before one wait release only that one wait, which is enough because the
            // worker drains everything.
            this.msgResetEvent.Set();
        }

        /// <summary>
        ///     暂停线程
        /// </summary>
        private void PauseTask()
        {
            ThreadState state = this.msgProcessThread.ThreadState;
            if (ThreadState.Aborted != state || ThreadState.AbortRequested != state || ThreadState.StopRequested != state)
            {
                if (this.msgResetEvent != null)
                {
                    try
                    {
                        // 阻塞线程，直至收到信号
                        this.msgResetEvent.WaitOne();
                    }
                    catch (Exception ex)
                    {
                        // A ThreadAbortException raised by DestroyThread during the wait is also
                        // logged here. The runtime then rethrows it at the end of the catch, which
                        // ends the worker.
                        NLogLogger.Instance.Error(ex);
                    }
                }
            }
        }

        /// <summary>
        ///     销毁线程方法
        /// </summary>
        public void DestroyThread()
        {
            if (null != this.msgProcessThread)
            {
                try
                {
                    // Abort raises ThreadAbortException on the worker, ending its endless loop.
                    this.msgProcessThread.Abort();
                }
                catch (ThreadAbortException)
                {
                    this.msgProcessThread.Join();
                    try
                    {
                        this.msgProcessThread.Abort();
                    }
                    catch
                    {
                        return;
                    }
                }
                catch (AggregateException ex)
                {
                    NLogLogger.Instance.Info(ex.ToString());
                    ex.Handle(x =>
                    {
                        return true;
                    });
                }
                catch (Exception ex)
                {
                    NLogLogger.Instance.Error("销毁线程时出错", ex);
                }
                finally
                {
                    // The field is cleared even when aborting failed or the catch returned early,
                    // so a second call does nothing.
                    this.msgProcessThread = null;
                }
            }
        }

        #endregion
    }
}
