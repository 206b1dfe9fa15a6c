using BelsaRix.Config;
using BelsaRix.MountManagement;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BelsaRix.Maintain.Update
{
    /// <summary>
    /// Hands a system package to the external updater program, which runs outside this site.
    /// </summary>
    public class SystemUpdater
    {
        private const string PATCH_DIR = "Patch";
        // Forward slashes: under Mono a backslash path would start the updater with the site root
        // as its base folder, where its assemblies are not.
        private const string UPDATE_APP = "ExtKits/RenviraUpdater/RenviraUpdater.exe";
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
            // Each argument is quoted, so paths or a site name containing spaces stay one argument.
            pro.Arguments = string.Join(" ", new string[] { _rootDir, filePath, websiteName }.Select(ExeLauncher.Quote));
            // "runas" requests elevation for the updater process; Mono runs the .exe through mono.
            pro.Verb = "runas";
            Process.Start(pro);
        }
    }
}
