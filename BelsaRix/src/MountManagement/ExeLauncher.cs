using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BelsaRix.Config;
using BelsaRix.Modules.Log;

namespace BelsaRix.MountManagement
{
    /// <summary>
    /// Starts, finds and ends the programs 002 mounts (components, RENVIRA clients). Under Mono a
    /// .exe is run as "mono &lt;exe&gt; &lt;args&gt;", so its process is found by the exe path in
    /// its command line (/proc), not by process name.
    /// </summary>
    internal static class ExeLauncher
    {
        private const int KILL_WAIT = 3000;

        public static bool IsMono
        {
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        /// <summary>
        /// Starts the exe in workDir without a window and without redirected output; null when
        /// it cannot be started. arguments are passed as given (quote paths with Quote).
        /// </summary>
        public static Process Start(string exePath, string arguments, string workDir)
        {
            if (exePath == null || !File.Exists(exePath))
                return null;
            string fullPath = Path.GetFullPath(exePath);
            ProcessStartInfo psi = new ProcessStartInfo();
            if (IsMono)
            {
                psi.FileName = "mono";
                psi.Arguments = Quote(fullPath) + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
                // The programs use backslash paths; Mono maps them only with MONO_IOMAP.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_IOMAP")))
                    psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            }
            else
            {
                psi.FileName = fullPath;
                psi.Arguments = arguments ?? "";
            }
            psi.WorkingDirectory = workDir ?? Path.GetDirectoryName(fullPath);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            try
            {
                return Process.Start(psi);
            }
            catch (Exception ex)
            {
                Logger.Trace("MountManagement", "Failed to start " + fullPath + ": " + ex.Message, false, LogType.WARN);
                return null;
            }
        }

        /// <summary>
        /// Ids of the running processes of this exe (started directly or through mono).
        /// </summary>
        public static List<int> FindProcesses(string exePath)
        {
            List<int> pids = new List<int>();
            if (exePath == null)
                return pids;
            string fullPath = Path.GetFullPath(exePath);
            if (Directory.Exists("/proc/self"))
                return ScanCommandLines(x => PathEquals(x, fullPath));
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(fullPath)))
            {
                try
                {
                    if (PathEquals(process.MainModule.FileName, fullPath))
                        pids.Add(process.Id);
                }
                catch
                {
                }
            }
            return pids;
        }

        /// <summary>
        /// Ids of the running processes of an exe with this name (without folder and extension),
        /// wherever it lies, as Windows matches a process name.
        /// </summary>
        public static List<int> FindProcessesByName(string name)
        {
            if (Directory.Exists("/proc/self"))
                return ScanCommandLines(x => string.Equals(Path.GetFileName(x.Replace('\\', '/')), name + ".exe", StringComparison.OrdinalIgnoreCase));
            return Process.GetProcessesByName(name).Select(x => x.Id).ToList();
        }

        /// <summary>
        /// Ids of the other processes (/proc) with an argument in their command line that matches.
        /// </summary>
        private static List<int> ScanCommandLines(Func<string, bool> matches)
        {
            List<int> pids = new List<int>();
            int self = Process.GetCurrentProcess().Id;
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid) || pid == self)
                    continue;
                if (ReadCommandLine(dir + "/cmdline").Any(matches))
                    pids.Add(pid);
            }
            return pids;
        }

        /// <summary>
        /// Waits while a process of the exe runs, checking every poll ms, for at most timeout ms.
        /// </summary>
        public static void WaitForExit(string exePath, int timeout, int poll)
        {
            int waited = 0;
            while (FindProcesses(exePath).Count > 0 && waited < timeout)
            {
                Thread.Sleep(poll);
                waited += poll;
            }
        }

        /// <summary>
        /// Ends every running process of the exe; true when none is left.
        /// </summary>
        public static bool Kill(string exePath)
        {
            foreach (int pid in FindProcesses(exePath))
            {
                KillPid(pid, KILL_WAIT);
            }
            return FindProcesses(exePath).Count == 0;
        }

        /// <summary>
        /// Ends the process and waits up to waitMs for it to exit; a process that is gone or
        /// cannot be ended is left as it is.
        /// </summary>
        internal static void KillPid(int pid, int waitMs)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    process.Kill();
                    process.WaitForExit(waitMs);
                }
            }
            catch
            {
            }
        }

        public static string Quote(string arg)
        {
            return "\"" + (arg ?? "").Replace("\"", "\\\"") + "\"";
        }

        private static bool PathEquals(string path, string fullPath)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            try
            {
                return string.Equals(Path.GetFullPath(path.Replace('\\', '/')), fullPath,
                    IsMono ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string[] ReadCommandLine(string file)
        {
            byte[] data = ReadProcFile(file);
            if (data == null)
                return new string[0];
            return Encoding.UTF8.GetString(data).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Whole content of a /proc file; null when it cannot be read.
        /// </summary>
        internal static byte[] ReadProcFile(string path)
        {
            try
            {
                // /proc files report length 0, so read to the end instead of File.ReadAllBytes.
                using (FileStream input = File.OpenRead(path))
                using (MemoryStream output = new MemoryStream())
                {
                    input.CopyTo(output);
                    return output.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
