/*
 * Passes its own fixed service name and relative executable path to the base constructor, with no
 * further members.
 */
using System.ServiceProcess;

namespace BelsaRix.Service
{
    public class OverdueTrackerService : ServiceBase
    {
        public const string SERVICE_NAME = "RENVIRATrackService";
        public const string SERVICE_EXE = "ExtKits/OverdueTracker/OverdueTracker.exe";

        public OverdueTrackerService() : base(SERVICE_NAME, SERVICE_EXE)
        {
        }
     

    }
}
