using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using BelsaRix.Filters;
using BelsaRix.Ipc.Cmd;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Rpc;

namespace BelsaRix
{
    /// <summary>
    /// The web application: routes carry the culture first (/en-US/Home/Index), every request
    /// passes the transfer and exception filters, and the servers beside the pages start with it.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalFilters.Filters.Add(new TransferServerAttribute());
            GlobalFilters.Filters.Add(new GlobalExceptionFilterAttribute());

            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // The last segment is free: Upgrade/Index serves the file it names.
            RouteTable.Routes.MapRoute("Default", "{culture}/{controller}/{action}/{*id}",
                new { culture = InitializeAttribute.DEFAULT_CULTURE, controller = "Home", action = "Index", id = UrlParameter.Optional },
                new { culture = "en-US|zh-CN" });

            // A monitor whose port is taken has no instance; it stays stopped.
            foreach (StatusMonitor monitor in new SystemMonitor().GetStatusMonitors())
                if (monitor != null)
                    monitor.ForceStart();
            new RpcListener().Start();
            CmdServer.Start();
            Translator.GetInstance().SetupFileWatcher();
        }
    }
}
