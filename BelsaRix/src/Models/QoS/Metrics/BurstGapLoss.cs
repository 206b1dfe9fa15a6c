/*
 * Turns a space-separated KEY=value string into five numeric fields and back: the base constructor
 * passes the string to Parse, which reads the pairs from MetricsBase.Split, and Recover writes all
 * five fields out in a fixed order.
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// RFC 3611 6.1.3 BurstGapLossMetrics
    /// </summary>
    public class BurstGapLoss : MetricsBase
    {
        public const string K_BLD = "BLD";
        public const string K_BD = "BD";
        public const string K_GLD = "GLD";
        public const string K_GD = "GD";
        public const string K_GMIN = "GMIN";



        /// <summary>
        /// Field initializers run before the base constructor calls Parse, so these zeros are only
        /// what remains for keys that are absent.
        /// </summary>
        public float Bld = 0;
        public int Bd = 0;
        public float Gld = 0;
        public int Gd = 0;
        public int Gmin = 0;

        public BurstGapLoss(string content) : base(content)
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
                        case K_BLD:
                            // A value that fails to parse sets the field to 0, and the number
                            // format comes from the current culture, as does the formatting in
                            // Recover.
                            float.TryParse(keyValue.Value, out Bld);
                            break;
                        case K_BD:
                            int.TryParse(keyValue.Value, out Bd);
                            break;
                        case K_GLD:
                            float.TryParse(keyValue.Value, out Gld);
                            break;
                        case K_GD:
                            int.TryParse(keyValue.Value, out Gd);
                            break;
                        case K_GMIN:
                            int.TryParse(keyValue.Value, out Gmin);
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            // Every field is written even if it was absent, e.g. input "BD=20" gives "BLD=0 BD=20
            // GLD=0 GD=0 GMIN=0".
            string result = "BLD=" + Bld + " " +
                              "BD=" + Bd + " " +
                              "GLD=" + Gld + " " +
                              "GD=" + Gd + " " +
                              "GMIN=" + Gmin;
            return result;
        }
    }
}
