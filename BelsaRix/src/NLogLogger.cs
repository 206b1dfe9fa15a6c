/*
 * Holds one process-wide NLog logger, created on first use after loading NLog.config from the
 * application base folder. LogRecord attaches owner and logPath as event properties for the
 * configuration to use, and Disposed shuts NLog down.
 */
using System;
using System.Configuration;
using System.IO.Compression;
using System.Web;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using System.IO;

namespace BelsaRix
{
    public sealed class NLogLogger
    {
        private static readonly Lazy<Logger> _lazy = new Lazy<Logger>(() =>
        {
            // Assigning LogManager.Configuration replaces any configuration already active, so the
            // first access to Instance decides which settings apply.
            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"), true);

            // LogRecord reuses this logger's Name as the logger name of its events.
            return LogManager.GetCurrentClassLogger();
        });

        public static Logger Instance
        {
            get
            {
                return _lazy.Value;
            }
        }

        /// <summary>
        /// Writes message for owner into the folder logPath (NLog.config's "owner" target names
        /// the file after the owner and the day).
        /// </summary>
        public static void LogRecord(string owner, string message, string logPath)
        {
            LogEventInfo logEvent = new LogEventInfo(LogLevel.Info, Instance.Name, message);
            logEvent.Properties["owner"] = owner;
            logEvent.Properties["logPath"] = logPath;
            Instance.Log(logEvent);
        }

        public static void Disposed()
        {
            // This flushes and closes the targets. The Lazy is not reset, so Instance keeps
            // returning the same logger afterwards.
            LogManager.Shutdown();
        }
    }
}
