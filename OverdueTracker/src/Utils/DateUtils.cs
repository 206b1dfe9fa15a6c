/*
 * Tracks the local calendar day as yyyy-MM-dd text, so that a caller polling it can detect when
 * the date rolls over.
 */
#pragma warning disable 1591
using System;

namespace OverdueTracker.Utils
{
    internal class DateUtils
    {
        public string Today
        {
            get;
            private set;
        }

        public DateUtils()
        {
            Today = GetToday();
        }


        private string GetToday()
        {
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Reading this has a side effect: on a new date it stores that date and returns true, so
        /// each change is reported only once per instance.
        /// </summary>
        public bool DayChange
        {
            get
            {
                string today = GetToday();
                if (today != this.Today)
                {
                    this.Today = today;
                    return true;
                }
                else
                    return false;
            }
        }

        /// <summary>
        /// True for every hour from 1 through 23, and false only between midnight and one o'clock.
        /// </summary>
        public bool IsDeepNight
        {
            get
            {
                int hour = int.Parse(DateTime.Now.Hour.ToString());
                if (hour >= 1)
                    return true;
                else
                    return false;
            }
        }
    }
}
#pragma warning restore 1591
