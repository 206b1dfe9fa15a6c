/*
 * Reads three integer levels from a space-separated KEY=value string at construction and writes
 * them back in SL, NL, RERL order with Recover.
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// Signal metrics
    /// </summary>
    public class Signal : MetricsBase
    {
        public const string K_SL = "SL";
        public const string K_NL = "NL";
        public const string K_RERL = "RERL";

        /// <summary>
        /// Initialized before the base constructor calls Parse, so a missing SL leaves 0.
        /// </summary>
        public int Sl = 0;

        public int Nl = 0;

        public int Rerl = 0;

        public Signal(string content) : base(content)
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
                        case K_SL:
                            // int.TryParse accepts a leading sign, so a value such as "-30" is
                            // kept, while a non-integer leaves 0.
                            int.TryParse(keyValue.Value, out Sl);
                            break;
                        case K_NL:
                            int.TryParse(keyValue.Value, out Nl);
                            break;
                        case K_RERL:
                            int.TryParse(keyValue.Value, out Rerl);
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            // Every key is always written, e.g. "NL=-60" recovers as "SL=0 NL=-60 RERL=0".
            string result = "SL=" + Sl + " " +
                              "NL=" + Nl + " " +
                              "RERL=" + Rerl;
            return result;
        }
    }
}
