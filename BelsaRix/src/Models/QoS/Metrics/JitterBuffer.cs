/*
 * Parses five integer fields from a space-separated KEY=value string when the object is built, and
 * Recover writes them back as one line in the fixed order JBA, JBR, JBN, JBM, JBX. Keys are
 * matched case-sensitively, so "jba=3" is ignored.
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// RFC 3611 6.1.5 JitterBufferMetrics
    /// </summary>
    public class JitterBuffer : MetricsBase
    {
        public const string K_JBA = "JBA";
        public const string K_JBR = "JBR";
        public const string K_JBN = "JBN";
        public const string K_JBM = "JBM";
        public const string K_JBX = "JBX";

        /// <summary>
        /// These initializers run before the base constructor invokes Parse, so parsed values are
        /// not overwritten afterward, and a key missing from the input leaves its field at 0.
        /// </summary>
        public int Jba = 0;
        public int Jbr = 0;
        public int Jbn = 0;
        public int Jbm = 0;
        public int Jbx = 0;
                    

        public JitterBuffer(string content) : base(content)
        {

        }

        public override void Parse(string content)
        {
            // Split returns null for null or blank content, which the check below turns into a
            // no-op.
            Dictionary<string, string> parms = Split(content);

            if (parms != null && parms.Count > 0)
            {
                foreach (var keyValue in parms)
                {
                    switch (keyValue.Key)
                    {
                        case K_JBA:
                            int.TryParse(keyValue.Value, out Jba);
                            break;
                        case K_JBR:
                            int.TryParse(keyValue.Value, out Jbr);
                            break;
                        case K_JBN:
                            int.TryParse(keyValue.Value, out Jbn);
                            break;
                        case K_JBM:
                            int.TryParse(keyValue.Value, out Jbm);
                            break;
                        case K_JBX:
                            int.TryParse(keyValue.Value, out Jbx);
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            // Example: "JBN=40 JBX=80" recovers as "JBA=0 JBR=0 JBN=40 JBM=0 JBX=80".
            string result = "JBA=" + Jba + " " +
                              "JBR=" + Jbr + " " +
                              "JBN=" + Jbn + " " +
                              "JBM=" + Jbm + " " +
                              "JBX=" + Jbx;

            return result;
        }
    }
}
