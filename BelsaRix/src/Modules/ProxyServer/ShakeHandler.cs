using BelsaRix.Core;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.Timers;

namespace BelsaRix.Modules.ProxyServer
{
    public class ShakeClient
    {
        public string Mac { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public int TryCount { get; set; }
        public bool IsTimeout { get { return TryCount > ShakeHandler.MAX_TRY; } }
    }

    public class ShakeHandler
    {
        public const int MAX_TRY = 5;
        private const int INTERVAL = 3000; //检测时间间隔, unit:ms

        public bool IsRunning
        {
            get;
            private set;
        }
        private Timer _chkTimer = null;
        private static ShakeHandler _shakeHdler = null;
        private List<ShakeClient> _shakeClientList = null;

        private ShakeHandler()
        {
            _shakeClientList = new List<ShakeClient>();

            _chkTimer = new Timer();
            _chkTimer.Interval = INTERVAL;
            _chkTimer.Elapsed += OnSend;
            _chkTimer.Disposed += (object sender, EventArgs e) =>
            {
                IsRunning = false;
            };
            Start();
        }

        public static ShakeHandler GetInstance()
        {
            if (_shakeHdler == null)
                _shakeHdler = new ShakeHandler();
            return _shakeHdler;
        }

        public bool Start()
        {
            if (_chkTimer != null && !IsRunning)
            {
                _chkTimer.Start();
                IsRunning = true;
            }
            return IsRunning;
        }

        public bool Stop()
        {
            if (_chkTimer != null)
            {
                _chkTimer.Stop();
                IsRunning = false;
            }
            return !IsRunning;
        }

        private void OnSend(object sender, ElapsedEventArgs e)
        {
            IsRunning = true;
            if (_shakeClientList.Count == 0)
                return;
            lock (_shakeClientList)
            {
                foreach (ShakeClient client in _shakeClientList)
                {
                    NotifyCpeHandShake(client);
                }
            }
            Clear();
        }

        public void NewRequest(ShakeClient client)
        {
            if (ClientExisted(client))
                return;
            lock (_shakeClientList)
            {
                _shakeClientList.Add(client);
            }
            NotifyCpeHandShake(client);
        }

        public void CpeShake(string mac)
        {
            ShakeClient client = GetShakeClientByMac(mac);
            if (client != null)
            {
                lock (_shakeClientList)
                {
                    _shakeClientList.Remove(client);
                }
            }
        }

        private void Clear()
        {
            if (_shakeClientList.Count == 0)
                return;
            lock (_shakeClientList)
            {
                List<ShakeClient> timeoutList = new List<ShakeClient>();
                foreach (ShakeClient client in _shakeClientList)
                {
                    if (client.IsTimeout)
                        timeoutList.Add(client);
                }
                if (timeoutList.Count > 0)
                {
                    foreach (ShakeClient client in timeoutList)
                    {
                        _shakeClientList.Remove(client);
                    }
                }
            }
        }

        private ShakeClient GetShakeClientByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            if (_shakeClientList.Count == 0)
                return null;
            lock (_shakeClientList)
            {
                foreach (ShakeClient client in _shakeClientList)
                {
                    if (client.Mac == mac)
                        return client;
                }
            }
            return null;
        }

        private bool ClientExisted(ShakeClient client)
        {
            if (client == null)
                return false;
            ShakeClient queryItem = GetShakeClientByMac(client.Mac);
            if (queryItem != null)
                return true;
            return false;
        }

        private void NotifyCpeHandShake(ShakeClient client)
        {
            client.TryCount++;
            string body = "&type=handshake" + "&host=" + client.Host + "&port=" + client.Port;
            UdpServer.Instance?.AddUrgentRequest(client.Mac, body);
        }
    }
}
