/*
 * Windows service that logs its startup to systemLog, creates and starts a TransferServer in
 * OnStart and stops it in OnStop. Unhandled exceptions anywhere in the app domain are written to
 * the same systemLog file.
 */
#pragma warning disable 1591
using System;
using System.ServiceProcess;
using OverdueTracker.DataTransfer;
using OverdueTracker.Logger;
namespace OverdueTracker
{
    public partial class WorkService : ServiceBase
    {
        TransferServer _transferServer = null;

        public WorkService()
        {
            InitializeComponent();
            // Registered in the constructor, so exceptions are caught from the moment the service
            // object exists, before OnStart.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(GlobalUnhandledException);
        }

        public void GlobalUnhandledException(Object sender, UnhandledExceptionEventArgs e)
        {

            #region 异常处理
            // The catch drops any failure, including an ExceptionObject that is not an Exception
            // and so leaves ex null; the handler itself therefore does not throw.
            try
            {
                var ex = e.ExceptionObject as Exception;
                string msg = "Error Message:" + ex.Message + Environment.NewLine +
                            "［InnerException］" + ex.InnerException + Environment.NewLine +
                            "［Source］" + ex.Source + Environment.NewLine +
                            "［TargetSite］" + ex.TargetSite + Environment.NewLine +
                            "［StackTrace］" + ex.StackTrace;
                Logger.Logger.Trace("systemLog", msg);
            }
            catch
            { }
            #endregion

        }

        protected override void OnStart(string[] args)
        {
            Start();
        }

        public void Start()
        {

            const string LOG_OWNER = "systemLog";
            Logger.Logger.Trace(LOG_OWNER, "start service...");

            Logger.Logger.Trace(LOG_OWNER, "start transfer server...");
            // A new TransferServer is made on each Start, replacing any earlier reference.
            _transferServer = new TransferServer();
            _transferServer.Start();
            Logger.Logger.Trace(LOG_OWNER, "started transfer server...");

        }

        protected override void OnStop()
        {
            // Covers an OnStop that arrives without Start having created a server.
            if (_transferServer != null)
                _transferServer.Stop();
        }



    }
}
#pragma warning restore 1591
