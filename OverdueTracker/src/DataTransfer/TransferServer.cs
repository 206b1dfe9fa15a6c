/*
 * Runs the archiving of overdue logs on a background thread that wakes once a minute. It runs the
 * archiving at most once per day, when the date helper reports deep night. The flag that marks the
 * run as done is cleared again only after a day change. Each run goes over every account and calls
 * each log kind's transfer in a fixed order. Start and Stop control the loop through IsRunning.
 */
using System.Threading;
using OverdueTracker.Utils;
using OverdueTracker.Logger;
using MiraLin.Entity.Account;

namespace OverdueTracker.DataTransfer
{
    class TransferServer
    {
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Built in the constructor and again by Start after Stop cleared it, since a Thread object
        /// can only be started once.
        /// </summary>
        private Thread _transferThd = null;

        private DateUtils _dateUtils = null;

        public TransferServer()
        {
            _transferThd = new Thread(Transfer);
            _dateUtils = new DateUtils();

            LangUtils.GetInstance().SetupFileWatcher();
        }

        private void Transfer()
        {
           // Counts the minutes the loop has run and is never reset, so for the first hour day
           // changes are ignored; after that, DayChange is checked every minute.
           int time = 0;
           // Keeps the transfer to one run per day: set after a run, cleared only when DayChange
           // reports a new day.
           bool hasTransfer = false;

            while (IsRunning)
            {
                if (time > 60)
                {
                    if (_dateUtils.DayChange)
                        hasTransfer = false;
                }

               if (!hasTransfer)
               {
                   if (_dateUtils.IsDeepNight)
                   {
                       Logger.Logger.Trace("TransferLog", "start transfer...");

                       DoTransfer();

                       Logger.Logger.Trace("TransferLog", "finished transfer.");

                       hasTransfer = true;
                   }
               }

                ++time;

                // The loop sees IsRunning turn false only after this sleep, so a stop can lag by
                // up to one minute unless the thread is aborted.
                Thread.Sleep(60000);
            }
        }

        private void DoTransfer()
        {
            AccountProxy accountProxy = new AccountProxy();
            System.Collections.Generic.List<AccountEntity> accountList = accountProxy.All();

            if (accountList != null
                && accountList.Count > 0)
            {
                // For each account the log kinds run one after another; an exception in any one
                // skips the rest of that account and moves on to the next.
                foreach (AccountEntity account in accountList)
                {
                  try
                  {
                    // Every transfer gets the same Today value and the account id as its owner, so
                    // one run treats all log kinds with the same date.
                    EgsLogTransfer egsLogTransfer = new EgsLogTransfer(_dateUtils.Today ,account.IdString);
                    egsLogTransfer.StartTransfer();

                    TraceLogTransfer traceLogTransfer = new TraceLogTransfer(_dateUtils.Today, account.IdString);
                    traceLogTransfer.StartTransfer();

                    LogTransfer logTransfer = new LogTransfer(_dateUtils.Today, account.IdString);
                    logTransfer.StartTransfer();

                    AlertTransfer alertTransfer = new AlertTransfer(_dateUtils.Today, account.IdString);
                    alertTransfer.StartTransfer();

                    DownloadLogTransfer downloadLogTransfer = new DownloadLogTransfer(_dateUtils.Today, account.IdString);
                    downloadLogTransfer.StartTransfer();

                    TaskStatusTransfer taskStatusTransfer = new TaskStatusTransfer(_dateUtils.Today, account.IdString);
                    taskStatusTransfer.StartTransfer();

                    TR069StatusTransfer tr069StatusTransfer = new TR069StatusTransfer(_dateUtils.Today, account.IdString);
                    tr069StatusTransfer.StartTransfer();
                  }
                  catch (System.Exception ex)
                  {
                    Logger.Logger.Trace("TransferLog", "transfer failed for account " + account.IdString + ": " + ex.Message);
                  }
                }
            }
        }

        public void Start()
        {
            // Lets the server be started again after Stop, which sets this field to null.
            if (_transferThd == null)
                _transferThd = new Thread(Transfer);
            
            IsRunning = true;

            _transferThd.Start();
        }

        public void Stop()
        {
            IsRunning = false;

            if (_transferThd != null)
            {

                // Aborts rather than waits, so a transfer in progress can end part way through its
                // accounts.
                _transferThd.Abort();
                _transferThd = null;
            }
        }
    }
}
