/*
 * Holds a rule's active window. Valid is true when the local time lies between StartTime and
 * EndTime, both inclusive; perpetual rules get the MinValue to MaxValue window.
 */
using System;

namespace BelsaRix.Modules.Rule
{
    public class ExecuteTime
    {

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        public ExecuteTime()
        {
 
        }

        /// <summary>
        /// 检测当前时间是否在StartTime和EndTime之间
        /// </summary>
        /// <returns></returns>
        public bool Valid()
        {
            if (StartTime == null || EndTime == null) return false;

            DateTime now = DateTime.Now;
            return StartTime <= now && EndTime >= now;

        }
    }
}
