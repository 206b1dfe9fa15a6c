using System;
using System.Globalization;

namespace BelsaRix.Utils
{
    /// <summary>
    /// Time stamps and the time texts stored in the database. Stored times are local
    /// "yyyy-MM-dd HH:mm:ss" strings, compared as strings; stamps are Unix seconds.
    /// </summary>
    public static class TimeUtil
    {
        public const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        public const string DATE_FORMAT = "yyyy-MM-dd";
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Seconds since 1970-01-01 UTC (int, as the status classes store it).
        /// </summary>
        public static int CurrentTimeStamp
        {
            get { return Convert.ToInt32((DateTime.UtcNow - Epoch).TotalSeconds); }
        }

        /// <summary>
        /// Now, local, e.g. "2020-03-13 09:15:00".
        /// </summary>
        public static string CurrentTime
        {
            get { return TimeFormat(DateTime.Now); }
        }

        /// <summary>
        /// Today, e.g. "2020-03-13"; matched as a substring of CreateTime.
        /// </summary>
        public static string Today
        {
            get { return DateTime.Today.ToString(DATE_FORMAT, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Start of today, e.g. "2020-03-13 00:00:00".
        /// </summary>
        public static string TodayStart
        {
            get { return TimeFormat(DateTime.Today); }
        }

        /// <summary>
        /// Time of stamp 0 in the local form: the creation time of a device that was added by
        /// hand and has never reported (what DateFormat(0) shows for it).
        /// </summary>
        public static string OriginalTime
        {
            get { return DateFormat(0); }
        }

        /// <summary>
        /// Between 00:00 and 04:59 local, when maintenance such as the SSL renewal runs.
        /// </summary>
        public static bool IsDeepNight
        {
            get { return DateTime.Now.Hour < 5; }
        }

        /// <summary>
        /// The day that lies the given number of days from today, e.g. Skip(-1) is yesterday.
        /// </summary>
        public static string Skip(int days)
        {
            return DateTime.Today.AddDays(days).ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
        }

        public static string TimeFormat(DateTime time)
        {
            return time.ToString(TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A Unix stamp in seconds as a local time text.
        /// </summary>
        public static string DateFormat(long timeStamp)
        {
            return TimeFormat(Epoch.AddSeconds(timeStamp).ToLocalTime());
        }

        /// <summary>
        /// Turns a browser's wall-clock time into this server's local time, in which the rule
        /// server compares (DateTime.Now). timeOffset is the browser's
        /// Date.getTimezoneOffset(): minutes to add to its local time to get UTC (-480 for UTC+8).
        /// </summary>
        public static string TimeZoneFormat(DateTime time, int timeOffset)
        {
            DateTime utc = DateTime.SpecifyKind(time, DateTimeKind.Unspecified).AddMinutes(timeOffset);
            return TimeFormat(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), TimeZoneInfo.Local));
        }
    }
}
