using System;

namespace SolmeRo.Log
{
    public class Log
    {
        public string Owner { get; set; }

        public string Content { get; set; }

        public DateTime CreateTime { get; set; }

        public Log()
        {
            // Stamped in local time when the entry is built, not when it is written out.
            CreateTime = DateTime.Now;
        }
    }
}
