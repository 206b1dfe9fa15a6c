/*
 * Holds two float values read from a space-separated KEY=value string at construction, and Recover
 * writes them back as "NLR=... JDR=...".
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// RFC 3611 6.1.2 PacketLossMetrics
    /// </summary>
    public class PacketLoss : MetricsBase
    {
        public const string K_NLR = "NLR";
        public const string K_JDR = "JDR";
        /// <summary>
        /// Initializers run before the base constructor calls Parse, so an absent key leaves 0.
        /// </summary>
        public float Nlr = 0;
        public float Jdr = 0;

        public PacketLoss(string content) : base(content)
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
                        case K_NLR:
                            // A value that fails to parse resets the field to 0, and the number
                            // format follows the current culture, as does the formatting in
                            // Recover.
                            float.TryParse(keyValue.Value, out Nlr);
                            break;
                        case K_JDR:
                            float.TryParse(keyValue.Value, out Jdr);
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            string result = "NLR=" + Nlr + " " +
                              "JDR=" + Jdr;
            return result;
        }
    }
}
