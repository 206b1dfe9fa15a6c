/*
 * Parses two integers and two strings from a space-separated KEY=value string at construction and
 * rebuilds the string in PT, PD, PLC, SSUP order with Recover.
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// RFC 3611 6.1.7 SessionDescription
    /// </summary>
    public class SessionDescription : MetricsBase
    {
        public const string K_PT = "PT";
        public const string K_PD = "PD";
        public const string K_PLC = "PLC";
        public const string K_SSUP = "SSUP";

        /// <summary>
        /// These zeros are set before the base constructor calls Parse and remain when PT or PLC is
        /// absent or not an integer.
        /// </summary>
        public int Pt = 0;
        /// <summary>
        /// Stays null until a PD key is parsed.
        /// </summary>
        public string Pd { get; set; }

        public int Plc = 0;

        public string Ssup { get; set; }

        public SessionDescription(string content) : base(content)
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
                        case K_PT:
                            int.TryParse(keyValue.Value, out Pt);
                            break;
                        case K_PD:
                            // Stored unparsed, so any text without spaces or '=' is accepted.
                            Pd = keyValue.Value;
                            break;
                        case K_PLC:
                            int.TryParse(keyValue.Value, out Plc);
                            break;
                        case K_SSUP:
                            Ssup = keyValue.Value;
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            // A null Pd or Ssup prints as empty, e.g. input "PT=0" yields "PT=0 PD= PLC=0 SSUP=".
            string result = "PT=" + Pt + " " +
                              "PD=" + Pd + " " +
                              "PLC=" + Plc + " " +
                              "SSUP=" + Ssup;
            return result;
        }
    }
}
