using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MiraLin.Entity.Log;

namespace Tests
{
    /// <summary>
    /// Tests.exe run as a second process: tests use it to reach the store (or a program's
    /// pipe) from another process, as the web app, the client and the service do.
    /// </summary>
    public static class ChildProcess
    {
        public static int Main(string[] args)
        {
            switch (args[0])
            {
                case "add-log":   // add-log <owner> <user> <action>
                    new LogProxy(args[1]).AddLogs(new System.Collections.Generic.List<LogEntity>
                    {
                        new LogEntity { OwnerId = args[1], User = args[2], Action = args[3], CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
                    });
                    return 0;
                case "list-logs": // list-logs <owner>: one "user action" line each
                    foreach (LogEntity log in new LogProxy(args[1]).GetLogs(0, null, null) ?? new System.Collections.Generic.List<LogEntity>())
                        Console.WriteLine(log.User + " " + log.Action);
                    return 0;
                case "smtp-sink": // smtp-sink <port> <cert.pfx> <folder>: until killed
                    new SmtpSink(int.Parse(args[1]), args[2], args[3]);
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    return 0;
            }
            return 2;
        }

        /// <summary>Runs Tests.exe with args under mono and returns what it printed.</summary>
        public static string Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process p = Process.Start(start))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("Tests.exe " + string.Join(" ", args) + " exited with " + p.ExitCode);
                return output;
            }
        }
    }
}
