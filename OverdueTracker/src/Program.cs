/*
 * Entry point that hands one WorkService to the service control manager; ServiceBase.Run blocks
 * until the service stops.
 */
#pragma warning disable 1591
using System.ServiceProcess;

namespace OverdueTracker
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new WorkService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
#pragma warning restore 1591
