using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Timers;
using BelsaRix.Config;
using BelsaRix.Core;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Models.QoS.Metrics;
using BelsaRix.Modules.Log;
using MiraLin.Entity.Device;

namespace BelsaRix.Models.QoS
{
    /// <summary>
    /// Collects the voice quality reports phones post to QoS/Index while it runs. Reports are held
    /// by Call-ID (a later report of a call replaces the earlier one) and stored as CallQoSEntity
    /// once the call's final report (VQSessionReport: CallTerm) came, or 5 minutes after its last
    /// report; a report is stored only for a known device (LocalMAC, else RemoteMAC), under that
    /// device's owner. It also keeps the average of the calls stored today and since it started.
    /// </summary>
    public class QoSService : StatusMonitor
    {
        private const int INTERVAL = 10 * 1000;         // pending check, ms
        private const int IDLE_SECONDS = 5 * 60;        // a call without CallTerm is stored after this

        private static QoSService _qosService = null;

        public static QoSService GetInstance()
        {
            _qosService = _qosService ?? new QoSService();
            return _qosService;
        }

        public static QoSService Instance
        {
            get { return _qosService; }
        }

        private class PendingReport
        {
            public RtcpXrPacket Packet;
            public DateTime LastReport;
        }

        private readonly Dictionary<string, PendingReport> _pending = new Dictionary<string, PendingReport>();
        private readonly object _statLock = new object();
        private readonly Timer _timer;
        private QoSAverage _dayAverage = new QoSAverage();
        private QoSAverage _allAverage = new QoSAverage();
        private DateTime _day = DateTime.Today;
        private bool _isRunning = false;

        private QoSService()
        {
            _timer = new Timer();
            _timer.Interval = INTERVAL;
            _timer.AutoReset = true;
            _timer.Elapsed += (object sender, ElapsedEventArgs e) => Flush(false);
            _timer.Disposed += (object sender, EventArgs e) =>
            {
                _isRunning = false;
            };
        }

        /// <summary>Average of the calls stored today; null when there is none.</summary>
        public CallQoSEntity DayCallQoS
        {
            get
            {
                lock (_statLock)
                {
                    RollDay();
                    return _dayAverage.ToEntity();
                }
            }
        }

        /// <summary>Average of the calls stored since the service started; null when there is none.</summary>
        public CallQoSEntity AvgCallQoS
        {
            get
            {
                lock (_statLock)
                {
                    return _allAverage.ToEntity();
                }
            }
        }

        /// <summary>Takes a report of the call callId (ignored while stopped).</summary>
        public void NewQosPacket(string callId, RtcpXrPacket packet)
        {
            if (!_isRunning || callId == null || callId.Trim().Length == 0 || packet == null)
                return;
            lock (_pending)
            {
                _pending[callId] = new PendingReport { Packet = packet, LastReport = DateTime.Now };
            }
        }

        #region 模块状态报告

        public ModuleStatus ReportStatus()
        {
            ModuleStatus status = new ModuleStatus();
            status.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            status.ModuleName = "QoS";
            status.Enable = _isRunning;
            lock (_pending)
            {
                status.PendingSize = _pending.Count;
            }
            return status;
        }

        public bool InRunning()
        {
            return _isRunning;
        }

        public bool ForceStart()
        {
            _isRunning = true;
            _timer.Start();
            return _isRunning;
        }

        /// <summary>Stops taking reports and stores the ones still held.</summary>
        public bool ForceStop()
        {
            _isRunning = false;
            _timer.Stop();
            Flush(true);
            return !_isRunning;
        }

        #endregion

        /// <summary>Stores the finished calls (all held calls when all is true).</summary>
        private void Flush(bool all)
        {
            List<RtcpXrPacket> ready = new List<RtcpXrPacket>();
            DateTime now = DateTime.Now;
            lock (_pending)
            {
                foreach (var kv in _pending.ToList())
                {
                    if (all || kv.Value.Packet.IsCallTerm || (now - kv.Value.LastReport).TotalSeconds > IDLE_SECONDS)
                    {
                        ready.Add(kv.Value.Packet);
                        _pending.Remove(kv.Key);
                    }
                }
            }
            if (ready.Count == 0)
                return;
            try
            {
                List<CallQoSEntity> entities = new List<CallQoSEntity>();
                foreach (RtcpXrPacket packet in ready)
                {
                    CallQoSEntity entity = ToEntity(packet);
                    if (entity != null)
                        entities.Add(entity);
                }
                if (entities.Count > 0)
                    new CallQoSProxy().AddCallQoSs(entities);
            }
            catch (Exception ex)
            {
                Logger.Trace("QoSService", "Storing QoS reports failed: " + ex.Message, LogType.ERROR);
            }
        }

        /// <summary>The record of a report, or null when its device is unknown.</summary>
        private CallQoSEntity ToEntity(RtcpXrPacket packet)
        {
            RtcpXrMetrics metrics = packet.localMetrics ?? packet.remoteMetrics;
            DeviceEntity device = FindDevice(packet.status.LocalMAC) ?? FindDevice(packet.status.RemoteMAC);
            if (metrics == null || device == null)
                return null;

            CallQoSEntity entity = new CallQoSEntity();
            entity.OwnerId = device.OwnerId;
            entity.Mac = device.Mac;
            entity.Model = device.Model;
            entity.StartTime = metrics.Timestamps?.StartTime;
            entity.StopTime = metrics.Timestamps?.StopTime;
            entity.LocalId = packet.status.LocalID;
            entity.RemoteId = packet.status.RemoteID;
            SetMetrics(entity, metrics);

            lock (_statLock)
            {
                RollDay();
                _dayAverage.Add(metrics);
                _allAverage.Add(metrics);
            }
            return entity;
        }

        /// <summary>The record's metric blocks and score from these metrics.</summary>
        private static void SetMetrics(CallQoSEntity e, RtcpXrMetrics m)
        {
            e.SessionDesc = m.SessionDesc?.Recover();
            e.JitterBuffer = m.JitterBuffer?.Recover();
            e.PacketLoss = m.PacketLoss?.Recover();
            e.BurstGapLoss = m.BurstGapLoss?.Recover();
            e.Delay = m.Delay?.Recover();
            e.Signal = m.Signal?.Recover();
            e.QualityEst = m.QualityEst?.Recover();
            e.Score = Rate(m);
        }

        /// <summary>The device with this MAC (any of "00:1f:5b:cc:21:0f", "00-1F-5B-CC-21-0F", "001f5bcc210f").</summary>
        private static DeviceEntity FindDevice(string mac)
        {
            if (mac == null)
                return null;
            string normalized = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
            if (normalized.Length != 12)
                return null;
            return Manage.Instance?.GetDeviceByMac(normalized) ?? new DeviceProxy().GetDeviceByMac(normalized);
        }

        /// <summary>
        /// Rates a call: all packets lost is a lost connection; otherwise by the conversational
        /// (else listening) MOS, 4.0 and up good and 3.6 and up normal (R-factor 80 and 70 in ITU-T
        /// G.107 terms), else by R-factor, else by the network loss rate (under 1% good, under 5%
        /// normal).
        /// </summary>
        private static QoSScore Rate(RtcpXrMetrics metrics)
        {
            if (metrics.PacketLoss != null && metrics.PacketLoss.Nlr >= 100)
                return QoSScore.CONNECTION_LOST;
            float mos = 0;
            if (metrics.QualityEst != null)
                mos = metrics.QualityEst.MosCq > 0 ? metrics.QualityEst.MosCq : metrics.QualityEst.MosLq;
            if (mos > 0)
                return mos >= 4.0f ? QoSScore.GOOD : (mos >= 3.6f ? QoSScore.NORMAL : QoSScore.POOR);
            if (metrics.QualityEst != null && metrics.QualityEst.Rcq > 0)
                return metrics.QualityEst.Rcq >= 80 ? QoSScore.GOOD : (metrics.QualityEst.Rcq >= 70 ? QoSScore.NORMAL : QoSScore.POOR);
            if (metrics.PacketLoss != null)
                return metrics.PacketLoss.Nlr < 1 ? QoSScore.GOOD : (metrics.PacketLoss.Nlr < 5 ? QoSScore.NORMAL : QoSScore.POOR);
            return QoSScore.GOOD;
        }

        /// <summary>Starts a new day's average after midnight.</summary>
        private void RollDay()
        {
            if (_day != DateTime.Today)
            {
                _day = DateTime.Today;
                _dayAverage = new QoSAverage();
            }
        }

        /// <summary>
        /// Running average of calls' metrics. Rates, delays, levels and scores are averaged over
        /// the calls that reported them; codes and names (payload type, jitter buffer mode, Gmin,
        /// algorithms) keep the latest value.
        /// </summary>
        private class QoSAverage
        {
            private readonly Dictionary<string, double[]> _sums = new Dictionary<string, double[]>();
            private int _calls;
            private string _start, _stop;
            private SessionDescription _lastSession;
            private int _jba, _gmin;
            private string _rcqAlg, _mosLqAlg, _mosCqAlg;

            private void Add(string key, double value)
            {
                double[] sum;
                if (!_sums.TryGetValue(key, out sum))
                    _sums[key] = sum = new double[2];
                sum[0] += value;
                sum[1]++;
            }

            private bool Has(string key)
            {
                return _sums.ContainsKey(key);
            }

            private float Avg(string key)
            {
                double[] sum;
                return _sums.TryGetValue(key, out sum) && sum[1] > 0 ? (float)(sum[0] / sum[1]) : 0;
            }

            private int AvgInt(string key)
            {
                return (int)Math.Round(Avg(key));
            }

            public void Add(RtcpXrMetrics m)
            {
                _calls++;
                if (m.Timestamps != null)
                {
                    if (m.Timestamps.StartTime != null && (_start == null || string.CompareOrdinal(m.Timestamps.StartTime, _start) < 0))
                        _start = m.Timestamps.StartTime;
                    if (m.Timestamps.StopTime != null && (_stop == null || string.CompareOrdinal(m.Timestamps.StopTime, _stop) > 0))
                        _stop = m.Timestamps.StopTime;
                }
                if (m.SessionDesc != null)
                    _lastSession = m.SessionDesc;
                if (m.JitterBuffer != null)
                {
                    _jba = m.JitterBuffer.Jba;
                    Add("JBR", m.JitterBuffer.Jbr);
                    Add("JBN", m.JitterBuffer.Jbn);
                    Add("JBM", m.JitterBuffer.Jbm);
                    Add("JBX", m.JitterBuffer.Jbx);
                }
                if (m.PacketLoss != null)
                {
                    Add("NLR", m.PacketLoss.Nlr);
                    Add("JDR", m.PacketLoss.Jdr);
                }
                if (m.BurstGapLoss != null)
                {
                    _gmin = m.BurstGapLoss.Gmin;
                    Add("BLD", m.BurstGapLoss.Bld);
                    Add("BD", m.BurstGapLoss.Bd);
                    Add("GLD", m.BurstGapLoss.Gld);
                    Add("GD", m.BurstGapLoss.Gd);
                }
                if (m.Delay != null)
                {
                    Add("RTD", m.Delay.Rtd);
                    Add("ESD", m.Delay.Esd);
                }
                if (m.Signal != null)
                {
                    Add("SL", m.Signal.Sl);
                    Add("NL", m.Signal.Nl);
                    Add("RERL", m.Signal.Rerl);
                }
                if (m.QualityEst != null)
                {
                    Add("RCQ", m.QualityEst.Rcq);
                    Add("MOSLQ", m.QualityEst.MosLq);
                    Add("MOSCQ", m.QualityEst.MosCq);
                    _rcqAlg = m.QualityEst.RcqEstAlg ?? _rcqAlg;
                    _mosLqAlg = m.QualityEst.MOSLQEstAlg ?? _mosLqAlg;
                    _mosCqAlg = m.QualityEst.MOSCQEstAlg ?? _mosCqAlg;
                }
            }

            /// <summary>The average as a record (no owner or device); null before the first call.</summary>
            public CallQoSEntity ToEntity()
            {
                if (_calls == 0)
                    return null;
                var metrics = new RtcpXrMetrics();
                if (_lastSession != null)
                    metrics.SessionDesc = _lastSession;
                if (Has("JBR"))
                    metrics.JitterBuffer = new JitterBuffer(null) { Jba = _jba, Jbr = AvgInt("JBR"), Jbn = AvgInt("JBN"), Jbm = AvgInt("JBM"), Jbx = AvgInt("JBX") };
                if (Has("NLR"))
                    metrics.PacketLoss = new PacketLoss(null) { Nlr = Avg("NLR"), Jdr = Avg("JDR") };
                if (Has("BLD"))
                    metrics.BurstGapLoss = new BurstGapLoss(null) { Bld = Avg("BLD"), Bd = AvgInt("BD"), Gld = Avg("GLD"), Gd = AvgInt("GD"), Gmin = _gmin };
                if (Has("RTD"))
                    metrics.Delay = new Delay(null) { Rtd = AvgInt("RTD"), Esd = AvgInt("ESD") };
                if (Has("SL"))
                    metrics.Signal = new Signal(null) { Sl = AvgInt("SL"), Nl = AvgInt("NL"), Rerl = AvgInt("RERL") };
                if (Has("RCQ"))
                    metrics.QualityEst = new QualityEst(null)
                    {
                        Rcq = Avg("RCQ"), MosLq = Avg("MOSLQ"), MosCq = Avg("MOSCQ"),
                        RcqEstAlg = _rcqAlg, MOSLQEstAlg = _mosLqAlg, MOSCQEstAlg = _mosCqAlg
                    };

                CallQoSEntity entity = new CallQoSEntity();
                entity.StartTime = _start;
                entity.StopTime = _stop;
                SetMetrics(entity, metrics);
                return entity;
            }
        }
    }
}
