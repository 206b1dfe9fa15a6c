using System;

namespace RenviraUpdater.Logger
{
    public class Log
    {
        /// <summary>
        /// 日志拥有者，即要求写日志的实体名称
        /// </summary>
        public string Owner { get; set; }

        /// <summary>
        /// 日志内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 日志创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public Log()
        {
            // The timestamp is taken when the entry is created, not when it is written to file.
            CreateTime = DateTime.Now;
        }
    }
}
