/*
 * Writes a message through NLogLogger to the application's RENVIRA_FILES/Log folder. With
 * metaModel it always writes. Otherwise it writes only when the system config enables debugging
 * and the level passes.
 */
using System;
using System.Web;
using BelsaRix.Config;
using System.IO;
using BelsaRix.Modules.Network;

namespace BelsaRix.Modules.Log
{
    public class LoggerNlogVersion
    {
        public static void Trace(string owner, string message, bool metaModel = false, LogType logType = LogType.WARN)
        {
            if (metaModel)
            {
                NLogLogger.LogRecord(owner, message, GetLogPath());
            }
            else
            {
                SystemConfig cfg = NetworkUtil.GetSystemConfig();
                if (!cfg.DebugEnable)
                {
                    return;
                }

                // Enum order decides: a logType ordered below cfg.LType is dropped, and the
                // default WARN passes only when LType is WARN or lower.
                if (logType < cfg.LType)
                {
                    return;
                }

                NLogLogger.LogRecord(owner, message, GetLogPath());
            }
        }

        private static String GetLogPath()
        {
            String filePath = HttpRuntime.AppDomainAppPath.ToString() + "RENVIRA_FILES" + '/' + "Log";

            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            return filePath;
        }
    }
}
