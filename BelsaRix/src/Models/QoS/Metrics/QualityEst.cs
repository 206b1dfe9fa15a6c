/*
 * Reads three float scores and three string companions from a space-separated KEY=value string
 * during construction and writes all six back with Recover. The numeric keys go through
 * float.TryParse, while the keys ending in EstAlg are stored verbatim.
 */
using System.Collections.Generic;

namespace BelsaRix.Models.QoS.Metrics
{
    /// <summary>
    /// RFC 3611 6.1.6 QualityEst
    /// </summary>
    public class QualityEst : MetricsBase
    {
        public const string K_RCQ = "RCQ";
        public const string K_RCQ_EST_ALG = "RCQEstAlg";
        public const string K_MOSLQ = "MOSLQ";
        public const string K_MOSLQ_EST_ALG = "MOSLQEstAlg";
        public const string K_MOSCQ = "MOSCQ";
        public const string K_MOSCQ_EST_ALG = "MOSCQEstAlg";

        /// <summary>
        /// Set by its initializer before the base constructor runs Parse, so it stays 0 when RCQ is
        /// absent.
        /// </summary>
        public float Rcq = 0;

        /// <summary>
        /// Auto-properties without initializers remain null when their key is missing.
        /// </summary>
        public string RcqEstAlg { get; set; }

        public float MosLq = 0;

        public string MOSLQEstAlg { get; set; }

        public float MosCq = 0;

        public string MOSCQEstAlg { get; set; }

        public QualityEst(string content) : base(content)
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
                        case K_RCQ:
                            float.TryParse(keyValue.Value, out Rcq);
                            break;
                        case K_RCQ_EST_ALG:
                            // The raw token is kept as it is, but because Split cuts on spaces and
                            // '=', a value containing either character never reaches here.
                            RcqEstAlg = keyValue.Value;
                            break;
                        case K_MOSLQ:
                            float.TryParse(keyValue.Value, out MosLq);
                            break;
                        case K_MOSLQ_EST_ALG:
                            MOSLQEstAlg = keyValue.Value;
                            break;
                        case K_MOSCQ:
                            float.TryParse(keyValue.Value, out MosCq);
                            break;
                        case K_MOSCQ_EST_ALG:
                            MOSCQEstAlg = keyValue.Value;
                            break;
                    }
                }
            }
        }

        public override string Recover()
        {
            // A null string property concatenates as empty, so a missing RCQEstAlg comes out as
            // "RCQEstAlg=", which Split later reads back as an empty string rather than null.
            string result = "RCQ=" + Rcq + " " +
                              "RCQEstAlg=" + RcqEstAlg + " " +
                              "MOSLQ=" + MosLq + " " +
                              "MOSLQEstAlg=" + MOSLQEstAlg + " " +
                              "MOSCQ=" + MosCq + " " +
                              "MOSCQEstAlg=" + MOSCQEstAlg;
            return result;
        }
    }
}
