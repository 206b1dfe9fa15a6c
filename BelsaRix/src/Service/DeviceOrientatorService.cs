/*
 * Supplies a fixed service name and a relative executable path to its base class constructor and
 * adds nothing else.
 */
using System.ServiceProcess;

namespace BelsaRix.Service
{
    public class DeviceOrientatorService : ServiceBase
    {
        public const string SERVICE_NAME = "RENVIRAOrientateService";
        public const string SERVICE_EXE = "ExtKits/DeviceOrientator/DeviceOrientator.exe";

        public DeviceOrientatorService() : base(SERVICE_NAME, SERVICE_EXE)
        {
        }
     

    }
}
