using System;

namespace MiraLin.Logger
{
    /// <summary>
    /// One log line: the owner selects the file, the content is the text after the timestamp.
    /// </summary>
    public class Log
    {
        /// <summary>
        ///   Get or set the log owner.
        /// </summary>
        /// <value> The log owner. </value>
        public string Owner { get; set; }

        /// <summary>
        ///   Get or set log content.
        /// </summary>
        /// <value> The log content. </value>
        public string Content { get; set; }

        /// <summary>
        ///   Get or set log time stamp.
        /// </summary>
        /// <value> The log time stamp. </value>
        public DateTime CreateTime { get; set; }

        /// <summary>
        ///   Initializes a new instance of the <see cref="Log" /> class.
        /// </summary>
        public Log()
        {
            // Timestamp is taken when the entry is created, not when it is written, so queued
            // entries keep their enqueue time.
            CreateTime = DateTime.Now;
        }
    }
}
