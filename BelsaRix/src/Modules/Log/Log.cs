/*
 * Holds one text log entry: the owner, which LogServer.Record puts in the file name, the message,
 * and a creation time set in the constructor. That time is when the entry was made, not when it
 * was written.
 */
using System;

namespace BelsaRix.Modules.Log
{
    public class Log
    {
        /// <summary>
        /// 日志拥有者
        /// </summary>
        public string Owner
        {
            get;
            set;
        }

        /// <summary>
        /// 日志记录信息
        /// </summary>
        public string Content
        {
            get;
            set;
        }

        /// <summary>
        /// 日志创建时间
        /// </summary>
        public DateTime CreateTime
        {
            get;
            set;
        }

        public Log()
        {
            CreateTime = DateTime.Now;
        }
    }
}
