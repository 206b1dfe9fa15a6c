using System;
using BelsaRix.Models.QoS.Metrics;

namespace BelsaRix.Models.QoS
{
    /// <summary>
    /// Reads an RFC 6035 voice quality report:
    /// <code>
    /// VQSessionReport: CallTerm
    /// CallID: 6dg37f1890463
    /// LocalID: Alice &lt;sip:alice@example.org&gt;
    /// LocalMAC: 00:1f:5b:cc:21:0f
    /// LocalMetrics:
    /// Timestamps:START=2004-10-10T18:23:43Z STOP=2004-10-10T18:24:43Z
    /// PacketLoss:NLR=5.0 JDR=2.0
    /// QualityEst:RCQ=85 MOSLQ=4.2 MOSCQ=4.3
    /// </code>
    /// Line names compare case-insensitively; unknown lines (extensions) are skipped.
    /// </summary>
    public class RtcpXrParser
    {
        public const string SESSION_REPORT = "VQSessionReport";
        public const string INTERVAL_REPORT = "VQIntervalReport";
        public const string ALERT_REPORT = "VQAlertReport";

        /// <summary>
        /// The report, or null when the text is not one: no report line first, a line without a
        /// colon, a metric line outside a LocalMetrics/RemoteMetrics block, a repeated key inside a
        /// metric line, no CallID, or no metrics block.
        /// </summary>
        public RtcpXrPacket Parse(string content)
        {
            if (content == null || content.Trim().Length == 0)
                return null;
            string[] lines = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int index = 0;
            while (index < lines.Length && lines[index].Trim().Length == 0)
                index++;

            var packet = new RtcpXrPacket();
            packet.status = ParseReportLine(lines[index]);
            if (packet.status == null)
                return null;

            RtcpXrMetrics current = null;
            try
            {
                for (index++; index < lines.Length; index++)
                {
                    string line = lines[index].Trim();
                    if (line.Length == 0)
                        continue;
                    int colon = line.IndexOf(':');
                    if (colon <= 0)
                        return null;
                    string name = line.Substring(0, colon).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    RtcpXrStatus status = packet.status;
                    switch (name.ToLowerInvariant())
                    {
                        case "localmetrics":
                            current = packet.localMetrics = new RtcpXrMetrics();
                            break;
                        case "remotemetrics":
                            current = packet.remoteMetrics = new RtcpXrMetrics();
                            break;
                        case "callid": status.CallID = value; break;
                        case "localid": status.LocalID = value; break;
                        case "remoteid": status.RemoteID = value; break;
                        case "origid": status.OrigID = value; break;
                        case "localgroup": status.LocalGroup = value; break;
                        case "remotegroup": status.RemoteGroup = value; break;
                        case "localaddr": status.LocalAddr = value; break;
                        case "remoteaddr": status.RemoteAddr = value; break;
                        case "localmac": status.LocalMAC = value; break;
                        case "remotemac": status.RemoteMAC = value; break;
                        case "dialogid": status.DialogID = value; break;
                        case "timestamps":
                        case "sessiondesc":
                        case "jitterbuffer":
                        case "packetloss":
                        case "burstgaploss":
                        case "delay":
                        case "signal":
                        case "qualityest":
                            if (current == null)
                                return null;
                            SetMetric(current, name.ToLowerInvariant(), value);
                            break;
                    }
                }
            }
            catch (ArgumentException)
            {
                // MetricsBase.Split refuses a key given twice in one line.
                return null;
            }

            if (string.IsNullOrEmpty(packet.status.CallID))
                return null;
            if (packet.localMetrics == null && packet.remoteMetrics == null)
                return null;
            return packet;
        }

        /// <summary>"VQSessionReport: CallTerm" and the like; null for any other line.</summary>
        private static RtcpXrStatus ParseReportLine(string line)
        {
            int colon = line.IndexOf(':');
            if (colon <= 0)
                return null;
            string type = line.Substring(0, colon).Trim();
            foreach (string known in new[] { SESSION_REPORT, INTERVAL_REPORT, ALERT_REPORT })
            {
                if (string.Equals(type, known, StringComparison.OrdinalIgnoreCase))
                {
                    return new RtcpXrStatus
                    {
                        ReportType = known,
                        ReportQualifier = line.Substring(colon + 1).Trim()
                    };
                }
            }
            return null;
        }

        private static void SetMetric(RtcpXrMetrics metrics, string name, string value)
        {
            switch (name)
            {
                case "timestamps": metrics.Timestamps = new Timestamps(value); break;
                case "sessiondesc": metrics.SessionDesc = new SessionDescription(value); break;
                case "jitterbuffer": metrics.JitterBuffer = new JitterBuffer(value); break;
                case "packetloss": metrics.PacketLoss = new PacketLoss(value); break;
                case "burstgaploss": metrics.BurstGapLoss = new BurstGapLoss(value); break;
                case "delay": metrics.Delay = new Delay(value); break;
                case "signal": metrics.Signal = new Signal(value); break;
                case "qualityest": metrics.QualityEst = new QualityEst(value); break;
            }
        }
    }
}
