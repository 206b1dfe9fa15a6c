/*
 * Records device trace events keyed by MAC. The three overloads differ only in whether owner id
 * and remark are filled. A missing owner is looked up from the MAC each time, and the entry is
 * written at once through TraceLogProxy. After writing, the in-memory device's last-seen timestamp
 * is updated. Exceptions are caught, and their message is logged to the same folder as the other
 * loggers.
 */
using System.IO;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using System;
using System.Web;
using BelsaRix.Utils;
using BelsaRix.Core;

namespace BelsaRix.Modules.Log
{
    public class TraceLoggerSimpleVersion
    {
        /// <summary>
        /// 获取路径
        /// </summary>
        /// <returns></returns>
        private static String GetLogPath()
        {
            String filePath = HttpRuntime.AppDomainAppPath.ToString() + "RENVIRA_FILES" + '/' + "Log";
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            return filePath;
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="mac">设备Mac</param>
        /// <param name="type">日志类型</param>
        public static void Trace(string mac, TraceLogType type)
        {
            try
            {

                // A blank or null MAC is dropped before any lookup or write.
                if (mac == null || mac.Trim().Length == 0)
                {
                    return;
                }
                HandleLog(new TraceLogEntity { Mac = mac, Type = type });
            }
            catch (Exception ex)
            {
                NLogLogger.LogRecord("TraceLoggerSimpleVersion", ex.Message, GetLogPath());
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="ownerId">设备所有者Id</param>
        /// <param name="mac">设备Mac地址</param>
        /// <param name="remark">日志备注</param>
        /// <param name="type">日志类型</param>
        public static void Trace(string ownerId, string mac, string remark, TraceLogType type)
        {
            try
            {
                if (mac == null || mac.Trim().Length == 0)
                {
                    return;
                }
                // The given owner id is used as is; a null or empty one falls back to the MAC
                // lookup in HandleLog.
                HandleLog(new TraceLogEntity { Mac = mac, OwnerId = ownerId, Remark = remark, Type = type });
            }
            catch (Exception ex)
            {
                NLogLogger.LogRecord("TraceLoggerSimpleVersion", ex.Message, GetLogPath());
            }
        }

        /// <summary>
        /// 记录日志
        /// </summary>
        /// <param name="mac">设备Mac</param>
        /// <param name="remark">日志备注</param>
        /// <param name="type">日志类型</param>
        public static void Trace(string mac, string remark, TraceLogType type)
        {
            try
            {

                if (mac == null || mac.Trim().Length == 0)
                {
                    return;
                }
                HandleLog(new TraceLogEntity { Mac = mac, Remark = remark, Type = type });
            }
            catch (Exception ex)
            {
                NLogLogger.LogRecord("TraceLoggerSimpleVersion", ex.Message, GetLogPath());
            }
        }

        /// <summary>
        /// 处理日志
        /// </summary>
        /// <param name="traceLog"></param>
        private static void HandleLog(TraceLogEntity traceLog)
        {
            if (string.IsNullOrEmpty(traceLog.OwnerId))
            {
                // This lookup is not cached, so every call without an owner id queries DeviceUtil.
                traceLog.OwnerId = DeviceUtil.GetOwnerIdByMac(traceLog.Mac);
            }
            // Without a resolved owner, nothing is written and the device timestamp is left
            // untouched.
            if (traceLog != null && !String.IsNullOrEmpty(traceLog.OwnerId))
            {
                new TraceLogProxy(traceLog.OwnerId).AddLog(traceLog);
                // The timestamp is updated only after AddLog returns, and only for devices that
                // Manage knows.
                DeviceEntity d = Manage.GetInstance().GetDeviceByMac(traceLog.Mac);
                if (d != null) {
                    d.LastTiem = TimeUtil.CurrentTimeStamp;
                }
            }
        }

    }


}
