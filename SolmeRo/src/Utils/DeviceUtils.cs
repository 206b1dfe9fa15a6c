/*
 * Helpers for device records: a Unix-seconds clock, and a comparison that merges a freshly parsed
 * device into a stored one and reports whether a write is due.
 */
using System;
using MiraLin.Entity.Device;

namespace SolmeRo.Utils
{
    class DeviceUtils
    {
        /// <summary>
        /// Unix time in whole seconds; Convert.ToInt32 rounds to the nearest second and throws
        /// OverflowException once the value exceeds Int32.MaxValue.
        /// </summary>
        public static int GetCurrentTimeStamp()
        {
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToInt32(ts.TotalSeconds);
        }

        /// <summary>
        /// 检查设备信息是否有变化
        /// </summary>
        public static bool DeviceChange(DeviceEntity src, DeviceEntity dest, out bool grpChange)
        {
            // Copies differing fields from dest into src and returns true if anything was copied;
            // grpChange is true only when RouteIp differed. A new non-empty DisplayName also fills
            // an empty Alias.
            bool change = false;
            grpChange = false;
            if (src.RouteIp != dest.RouteIp)
            {
                src.RouteIp = dest.RouteIp;
                grpChange = true;
                change = true;
            }
            if (src.Ip != dest.Ip || src.RoutePort != dest.RoutePort || src.Version != dest.Version
                || src.Model != dest.Model || src.Position1 != dest.Position1 || src.Position2 != dest.Position2 || src.Position3 != dest.Position3
                || src.Vendor != dest.Vendor || src.Sip != dest.Sip)
            {
                src.Ip = dest.Ip;
                src.RoutePort = dest.RoutePort;
                src.Version = dest.Version;
                src.Model = dest.Model;
                src.Position1 = dest.Position1;
                src.Position2 = dest.Position2;
                src.Position3 = dest.Position3;
                src.Vendor = dest.Vendor;
                src.Sip = dest.Sip;
                change = true;
            }
            if (src.DisplayName != dest.DisplayName && dest.DisplayName != null && dest.DisplayName.Length > 0)
            {
                src.DisplayName = dest.DisplayName;
                if (src.Alias == null || src.Alias.Length == 0)
                {
                    src.Alias = dest.DisplayName;
                }
                change = true;
            }
            // Even with no field change, a LastTiem more than 60 seconds old is refreshed and
            // counted as a change: a stored 1000 against a current 1061 updates, and against 1060
            // it does not.
            if (DeviceUtils.GetCurrentTimeStamp() - src.LastTiem > 60)
            {
                src.LastTiem = DeviceUtils.GetCurrentTimeStamp();
                change = true;
            }
            return change;
        }
    }
}
