using BelsaRix.Config;
using System;
using System.Diagnostics;
using System.IO;

namespace BelsaRix.Maintain.Update
{
    /// <summary>
    /// Hands a system package to the external updater program, which runs outside this site.
    /// </summary>
    public class SystemUpdater
    {
        private const string PATCH_DIR = "Patch";
        private const string UPDATE_APP = "ExtKits\\RenviraUpdater\\RenviraUpdater.exe";
        public string PatchDir { get; private set; }
        private string _rootDir = null;
        public SystemUpdater()
        {
            _rootDir = AppDomain.CurrentDomain.BaseDirectory;
            PatchDir = _rootDir + PATCH_DIR;
            if (!Directory.Exists(PatchDir))
                Directory.CreateDirectory(PatchDir);
        }

        public void Update(string filePath)
        {
            string updatorPath = _rootDir + UPDATE_APP;
            if (!File.Exists(updatorPath) || !File.Exists(filePath))
                return;
            // The updater receives a Windows-style path.
            filePath = filePath.Replace("/", "\\");
            SystemConfigList sysConfList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
            if (sysConfList.Count == 0)
                return;
            string websiteName = sysConfList[0].WebSiteName;
            if (websiteName == null || websiteName.Trim().Length == 0)
                return;

            ProcessStartInfo pro = new ProcessStartInfo();
            pro.FileName = updatorPath;
            // Arguments are joined with spaces and not quoted, so paths or a site name containing
            // spaces split into extra arguments.
            pro.Arguments = string.Join(" ", new string[] { _rootDir, filePath, websiteName });
            // "runas" requests elevation for the updater process.
            pro.Verb = "runas";
            Process.Start(pro);
        }
    }
}
