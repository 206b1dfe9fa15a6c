using BelsaRix.Models.QoS.Metrics;

namespace BelsaRix.Models.QoS
{
    /// <summary>
    /// A voice quality report (RFC 6035, the body of a SIP PUBLISH with content type
    /// application/vq-rtcpxr) as RtcpXrParser reads it: the call's identification and the metrics
    /// measured by the reporting side (LocalMetrics) and, if sent, its peer (RemoteMetrics).
    /// </summary>
    public class RtcpXrPacket
    {
        public RtcpXrStatus status;

        /// <summary>Metrics of the stream the reporting endpoint received; null when not reported.</summary>
        public RtcpXrMetrics localMetrics;

        /// <summary>Metrics the peer reported back; null when not reported.</summary>
        public RtcpXrMetrics remoteMetrics;

        /// <summary>True for the report sent when the call ended ("VQSessionReport: CallTerm").</summary>
        public bool IsCallTerm
        {
            get
            {
                return status != null && status.ReportType == RtcpXrParser.SESSION_REPORT
                    && string.Equals(status.ReportQualifier, "CallTerm", System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>The report line and the identification lines of a report, as text.</summary>
    public class RtcpXrStatus
    {
        /// <summary>VQSessionReport, VQIntervalReport or VQAlertReport.</summary>
        public string ReportType { get; set; }

        /// <summary>Text after the report type's colon: "CallTerm", or an alert's Type/Severity/Dir.</summary>
        public string ReportQualifier { get; set; }

        public string CallID { get; set; }
        public string LocalID { get; set; }
        public string RemoteID { get; set; }
        public string OrigID { get; set; }
        public string LocalGroup { get; set; }
        public string RemoteGroup { get; set; }
        /// <summary>e.g. "IP=192.0.2.10 PORT=5000 SSRC=1a3b5c7d".</summary>
        public string LocalAddr { get; set; }
        public string RemoteAddr { get; set; }
        public string LocalMAC { get; set; }
        public string RemoteMAC { get; set; }
        public string DialogID { get; set; }
    }

    /// <summary>One metrics block; a line missing from the report leaves its member null.</summary>
    public class RtcpXrMetrics
    {
        public Timestamps Timestamps { get; set; }
        public SessionDescription SessionDesc { get; set; }
        public JitterBuffer JitterBuffer { get; set; }
        public PacketLoss PacketLoss { get; set; }
        public BurstGapLoss BurstGapLoss { get; set; }
        public Delay Delay { get; set; }
        public Signal Signal { get; set; }
        public QualityEst QualityEst { get; set; }
    }
}
