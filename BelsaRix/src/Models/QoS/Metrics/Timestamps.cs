/*
 * Keeps the START and STOP values as raw strings taken from a space-separated KEY=value string at
 * construction and writes them back with Recover.
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// RFC 3611 6.5 Timestamps
    /// </summary>
    public class Timestamps : MetricsBase
    {
        public const string K_START = "START";
        public const string K_STOP = "STOP";


        /// <summary>
        /// No date parsing is done, and the property is null when the key is absent.
        /// </summary>
        public string StartTime { get; set; }

        public string StopTime { get; set; }

        public Timestamps(string content) : base(content)
        {

        }

        public override void Parse(string content)
        {
            Dictionary<string, string> parms = Split(content);

            if (parms != null && parms.Count > 0)
            {
                foreach (var keyValue in parms)
                {
                    switch (keyValue.Key)
                    {
                        case K_START:
                            // Split cuts on spaces, so only text up to the first space can reach
                            // here.
                            StartTime = keyValue.Value;
                            break;
                        case K_STOP:
                            StopTime = keyValue.Value;
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            // A missing key prints as empty, e.g. input "STOP=x" gives "START= STOP=x".
            string result = "START=" + StartTime + " " +
                              "STOP=" + StopTime;

            return result;
        }
    }
}
