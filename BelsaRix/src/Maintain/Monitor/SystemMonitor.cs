/*
 * Collects runtime status from the program's singleton modules. GetStatusMonitors makes sure each
 * of eleven singletons exists by calling GetInstance when its Instance is still null. It then
 * gathers them into a list in a fixed order. GetSystemStatus asks each one for a ModuleStatus
 * through ReportStatus and keeps the non-null results. GetServices is separate: it builds a list
 * of two newly constructed ServiceBase objects.
 */
using BelsaRix.AcsServer.Control;
using BelsaRix.Core;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Mail;
using BelsaRix.Modules.ProxyServer;
using BelsaRix.Modules.Rule;
using BelsaRix.Service;
using System.Collections.Generic;
using System.Threading;

namespace BelsaRix.Maintain.Monitor
{
    public class SystemMonitor
    {
        public const int MAX_WAIT = 10;

        public SystemMonitor()
        {

        }

        /// <summary>
        /// Each call constructs fresh service objects, so two calls return different instances, not
        /// shared ones.
        /// </summary>
        public List<ServiceBase> GetServices()
        {
            List<ServiceBase> services = new List<ServiceBase>();
            services.Add(new DeviceOrientatorService());            
            services.Add(new OverdueTrackerService());
            
            return services;
        }

        public List<StatusMonitor> GetStatusMonitors()
        {
            List<StatusMonitor> monitors = new List<StatusMonitor>();            

            // GetInstance is called only so that Instance gets populated. Its return value is
            // ignored and Instance is read on the next line. The same check-then-create step
            // repeats for every module below.
            if (UdpServer.Instance == null) UdpServer.GetInstance();
            monitors.Add(UdpServer.Instance);

            if (Manage.Instance == null) Manage.GetInstance();
            monitors.Add(Manage.Instance);

            if (OnlineChecker.Instance == null) OnlineChecker.GetInstance();
            monitors.Add(OnlineChecker.Instance);

            if (AcsProcessControlManager.Instance == null) AcsProcessControlManager.GetInstance();
            monitors.Add(AcsProcessControlManager.Instance);

            if (RuleServer.Instance == null) RuleServer.GetInstance();
            monitors.Add(RuleServer.Instance);

            if (MailService.Instance == null) MailService.GetInstance();
            monitors.Add(MailService.Instance);

            if (ProxyController.Instance == null) ProxyController.GetInstance();
            monitors.Add(ProxyController.Instance);

            if (LogServer.Instance == null) LogServer.GetInstance();
            monitors.Add(LogServer.Instance);

            if (TraceLogServer.Instance == null) TraceLogServer.GetInstance();
            monitors.Add(TraceLogServer.Instance);

            if (EgsLogServer.Instance == null) EgsLogServer.GetInstance();
            monitors.Add(EgsLogServer.Instance);

            if(NotifyService.Instance == null) NotifyService.GetInstance();
            monitors.Add(NotifyService.Instance);

            return monitors;
        }

        public List<ModuleStatus> GetSystemStatus()
        {
            List<StatusMonitor> monitors = GetStatusMonitors();
            List<ModuleStatus> states = new List<ModuleStatus>();

            if(monitors != null && monitors.Count >0)
            {
                foreach(StatusMonitor monitor in monitors)
                {
                    // A null monitor or a null report is skipped, so one module without a status
                    // does not drop the others from the result.
                    ModuleStatus status = (monitor != null) ? monitor.ReportStatus() : null;
                    if (status != null) states.Add(status);
                }
            }

            // Callers get null, not an empty list, when nothing was reported. For example, if all
            // eleven ReportStatus calls return null, the method returns null.
            if (states != null && states.Count > 0) return states;
            return null;
        }
    }
}
