/*
 * Wraps System.Timers.Timer and forwards each tick to the public ExecuteTask event.
 * RepeatTimedTask is reached through a shared instance and ticks every Interval milliseconds, 1000
 * by default. TimedTask fires once after Interval, 60000 by default.
 */
using System.Timers;

namespace BelsaRix.Modules
{
    public class RepeatTimedTask
    {
        private static RepeatTimedTask _task;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Returns the shared RepeatTimedTask; the lazy creation has no locking.
        /// </summary>
        public static RepeatTimedTask Instance {
            get
            {
                if (_task == null)
                {
                    _task = new RepeatTimedTask();
                }
                return _task;
            }
        }

        public event ElapsedEventHandler ExecuteTask;

        /// <summary>
        /// In milliseconds, and read only by Start, so a change affects the running timer only
        /// after Stop and Start.
        /// </summary>
        private int _interval = 1000;
        public int Interval {
            get { return this._interval; }
            set { this._interval = value; }
        }

        public void Start()
        {
            // A second Start while a timer exists does nothing.
            if (this._timer == null)
            {
                this._timer = new System.Timers.Timer(this._interval);
                this._timer.Elapsed += new ElapsedEventHandler(this._timerElapsed);
                this._timer.Enabled = true;
                // AutoReset true makes the timer tick repeatedly. Ticks arrive on thread-pool
                // threads, so a handler slower than Interval can overlap with the next tick.
                this._timer.AutoReset = true;
                this._timer.Start();
            }
        }

        protected void _timerElapsed(object sender, ElapsedEventArgs e)
        {
            // Ticks with no subscriber are dropped.
            if (ExecuteTask != null)
            {
                ExecuteTask(sender, e);
            }
        }

        public void Stop()
        {
            if (this._timer != null)
            {
                this._timer.Stop();
                this._timer.Dispose();
                // Clearing the field lets a later Start build a fresh timer with the current
                // Interval.
                this._timer = null;
            }
        }
    }
    public class TimedTask
    {
        private static TimedTask _task;
        private System.Timers.Timer _timer;
        public event ElapsedEventHandler ExecuteTask;

        private int _interval = 60000;
        public int Interval
        {
            get { return this._interval; }
            set { this._interval = value; }
        }

        public void Start()
        {
            if (this._timer == null)
            {
                this._timer = new System.Timers.Timer(this._interval);
                this._timer.Elapsed += new ElapsedEventHandler(this._timerElapsed);
                this._timer.Enabled = true;
                // With AutoReset false the timer fires once. The field stays set afterwards, so
                // Start does nothing again until Stop has been called.
                this._timer.AutoReset = false;
                this._timer.Start();
            }


        }

        protected void _timerElapsed(object sender, ElapsedEventArgs e)
        {
            if (ExecuteTask != null)
            {
                ExecuteTask(sender, e);
            }

        }

        public void Stop()
        {
            if (this._timer != null)
            {
                this._timer.Stop();
                this._timer.Dispose();
                this._timer = null;
            }
        }
    }
}
