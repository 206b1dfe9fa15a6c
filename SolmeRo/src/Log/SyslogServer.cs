using System;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using System.Threading;
using System.Collections.Generic;
using System.Configuration;

using SolmeRo.NORVEVO;
using MiraLin.Entity.Log;

namespace SolmeRo.Log
{
    class SyslogServer
    {
        private const int MTU = 1400;
        private const int MAX_QUEUE_SIZE = 200;
        private const int INTERVAL = 1000;  //millseconds
        // SyslogPort in SolmeRo.exe.config, 514 when it is not set.
        private static readonly int SYSLOG_PORT = int.Parse(ConfigurationManager.AppSettings["SyslogPort"] ?? "514");

        private class SyslogPacket
        {
            public SyslogPacket(IPEndPoint remoteEP, byte[] data)
            {
                RemoteEndPoint = remoteEP;
                Data = data;
            }

            public IPEndPoint RemoteEndPoint { get; set; }

            public byte[] Data { get; set; }
        }

        #region static
        private static bool running = false;
        private static SyslogServer mSyslogSrvr = null;
        #endregion

        private Queue<SyslogPacket> qPackets = null;
        private Queue<Syslog> qLogs = null;
        private UdpClient udpListener = null;
        private LogProxy _logProxy = null;
        #region Threads
        private Thread recvTr = null;
        private Thread parseTr = null;
        private System.Timers.Timer saveTimer = null;
        #endregion
        private string _userId = null;

        private SyslogServer(string userId)
        {
            qPackets = new Queue<SyslogPacket>();
            qLogs = new Queue<Syslog>();
            _userId = userId;
            _logProxy = new LogProxy(userId);
            recvTr = new Thread(new ThreadStart(RecvSyslog));
            parseTr = new Thread(new ThreadStart(ParseSyslog));
            saveTimer = new System.Timers.Timer();
            saveTimer.Interval = INTERVAL;
            saveTimer.Elapsed += new ElapsedEventHandler(StoreSyslog);
        }

        public static SyslogServer GetInstance(string userId)
        {
            if (mSyslogSrvr == null)
            {
                mSyslogSrvr = new SyslogServer(userId);
            }
            return mSyslogSrvr;
        }

        public static SyslogServer Instance
        {
            get
            {
                return mSyslogSrvr;
            }
        }

        public void Setup()
        {
            if (NetworkUtil.PortInUse(SYSLOG_PORT))
                return;

            running = true;
            recvTr.Start();
            parseTr.Start();
            saveTimer.Start();
        }

        private void RecvSyslog()
        {
            udpListener = new UdpClient(SYSLOG_PORT);
            byte[] data = new byte[MTU];
            IPEndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);
            while (running)
            {
                if (qPackets.Count >= MAX_QUEUE_SIZE)
                {
                    Thread.Sleep(1);
                    continue;
                }

                #region Enter a blocked state
                try
                {
                    data = udpListener.Receive(ref remoteEP);
                }
                catch (SocketException)
                {
                    if (running) throw;
                    break;
                }
                catch (ObjectDisposedException)
                {
                    if (running) throw;
                    break;
                }
                int length = data.Length;
                byte[] syslog = new byte[length];
                Array.Copy(data, syslog, length);

                #region lock queue
                lock (qPackets)
                {
                    qPackets.Enqueue(new SyslogPacket(remoteEP, syslog));
                }
                #endregion
                #endregion
            }
        }

        private void ParseSyslog()
        {
            #region Distinct Logs
            List<Syslog> syslogs = new List<Syslog>();
            #endregion
            while (true)
            {
                if (qPackets.Count == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }

                SyslogPacket packet = null;
                #region Steal, make a copy from queue
                lock (qPackets)
                {
                    packet = qPackets.Dequeue();
                }
                #endregion

                Syslog syslog = new SyslogParser(packet.RemoteEndPoint, packet.Data).Parse();
                if (syslog == null)
                {//pattern doesn't match
                    continue;
                }

                #region skip if current and last log are the same
                bool sameAsLast = false;
                if (syslog.Action == "sipstatechg")
                {
                    if (syslog.RegSrv1 == "100" || syslog.RegSrv2 == "100")
                    {
                        continue;
                    }
                    bool isExist = false;
                    if (syslogs.Count > 0)
                    {
                        foreach (var log in syslogs)
                        {
                            if (log.Mac == syslog.Mac)
                            {
                                isExist = true;
                                #region check they are same or not
                                if (log.Ip == syslog.Ip &&
                                    log.Number == syslog.Number &&
                                    log.RegSrv1 == syslog.RegSrv1 &&
                                    log.RegSrv2 == syslog.RegSrv2)
                                {
                                    sameAsLast = true;
                                    break;
                                }
                                #endregion
                                log.Ip = syslog.Ip;
                                log.Number = syslog.Number;
                                log.RegSrv1 = syslog.RegSrv1;
                                log.RegSrv2 = syslog.RegSrv2;
                                break;
                            }
                        }
                    }

                    if (!isExist)
                        syslogs.Add(syslog);
                }
                #endregion

                if (!sameAsLast)
                { //save syslog to db
                    #region lock queue
                    lock (qLogs)
                    {
                        qLogs.Enqueue(syslog);
                    }
                    #endregion
                }
            }//while (true)
        }

        private void StoreSyslog(object sender, System.Timers.ElapsedEventArgs e)
        {
            #region Batch insert logs
            var logs = new List<LogEntity>();
            while (qLogs.Count > 0)
            {
                Syslog syslog = null;
                           
                #region steal syslog from queue
                lock (qLogs)
                {
                    if (qLogs.Count == 0)
                        break;
                    syslog = qLogs.Dequeue();
                }
                #endregion

                #region prevent from insert unexpected empty records
                if (syslog.Mac == null || syslog.Action == null)
                {
                    continue;
                }
                #endregion

                LogEntity log = new LogEntity();
                log.OwnerId = _userId;
                log.User = syslog.Mac;
                log.Action = syslog.Action;

                switch (syslog.Action)
                {
                    case "sipstatechg":
                        break;
                    case "config":
                        log.Remark = "Config Id = " + syslog.ConfigId;
                        break;
                }

                log.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                logs.Add(log);
            }

            if (logs.Count > 0)
            {
                _logProxy.AddLogs(logs);
                logs.Clear();
            }
            #endregion
        }    

        public void Teardown()
        {
            if (running)
            {
                running = false;
                udpListener.Close();
            }

            if (recvTr != null)
            {
                recvTr.Abort();
            }

            if (parseTr != null)
            {
                parseTr.Abort();
            }

            if (saveTimer != null)
            {
                #region Stop the timer from raising more events
                saveTimer.Stop();
                #endregion
                #region Release the timer's resources.
                saveTimer.Dispose();
                #endregion
            }

            qPackets = null;
            qLogs = null;
        }
    }
}
