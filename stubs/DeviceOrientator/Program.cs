// Stand-in for the maker's DeviceOrientator.exe service (plain stand-in): the service
// RENVIRAOrientateService, which appends "started" and "stopped" lines with the time to
// DeviceOrientator.log beside the exe.
using System;
using System.IO;
using System.ServiceProcess;

namespace DeviceOrientator
{
    public class OrientateService : ServiceBase
    {
        public OrientateService()
        {
            ServiceName = "RENVIRAOrientateService";
        }

        protected override void OnStart(string[] args) { Note("started"); }

        protected override void OnStop() { Note("stopped"); }

        private static void Note(string what)
        {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceOrientator.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + what + Environment.NewLine);
        }

        static void Main()
        {
            Run(new OrientateService());
        }
    }
}
