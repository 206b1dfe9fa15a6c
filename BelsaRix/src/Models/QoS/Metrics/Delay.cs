/*
 * Reads the RTD and ESD integers from a space-separated KEY=value string during construction and
 * writes them back in the same form with Recover.
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// RFC 3611 6.1.4 DelayMetrics
    /// </summary>
    public class Delay : MetricsBase
    {
        public const string K_RTD = "RTD";
        public const string K_ESD = "ESD";

        public int Rtd = 0;
        public int Esd = 0;

        public Delay(string content) : base(content)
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
                        case K_RTD:
                            // The switch skips unknown keys, and a non-integer value, including a
                            // decimal like "12.5", leaves the field at 0.
                            int.TryParse(keyValue.Value, out Rtd);
                            break;
                        case K_ESD:
                            int.TryParse(keyValue.Value, out Esd);
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            // Both keys are always written, so an empty input recovers as "RTD=0 ESD=0".
            string result = "RTD=" + Rtd + " " +
                              "ESD=" + Esd;
            return result;
        }
    }
}
