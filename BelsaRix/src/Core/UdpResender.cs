using BelsaRix.Modules.Mail;
using BelsaRix.Utils;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace BelsaRix.Core
{
    /// <summary>
    /// Resends wake-up requests every 30 seconds. After a request has been sent five times it is
    /// dropped and an offline alert is raised.
    /// </summary>
    public class UdpResender
    {
        public bool IsRunning { get; private set; }
        /// <summary>
        /// 30000 ms means a device is declared offline after about five cycles, roughly two and a
        /// half minutes.
        /// </summary>
        private const int INTERVAL = 30000; // 单位：毫秒
        private Timer _chkTimer = null;
        private List<UdpConnection> _resendList = null;

        public UdpResender() {
            _resendList = new List<UdpConnection>();
            _chkTimer = new Timer();
            _chkTimer.Interval = INTERVAL;
            _chkTimer.Elapsed += OnSend;
            _chkTimer.Disposed += delegate (Object sender, EventArgs e) {
                this.IsRunning = false;
            };
        }

        public void AddResendUdpRequest(UdpConnection udpConnection) {
            if (udpConnection == null) return;
            //加入重发队列
            if (!IsRunning) Start();
            // The lookup and the change below take the lock separately. Each MAC ends with only
            // its newest connection, so the send count it carries is the one that counts.
            UdpConnection _existed = GetUdpConnectionByMac(udpConnection.Mac);
            if (_existed == null) {
                lock (_resendList) {
                    _resendList.Add(udpConnection);
                }
            } else {
                lock (_resendList) {
                    _resendList.Remove(_existed);
                    _resendList.Add(udpConnection);
                }
            }
        }

        public void Unbind(string mac) {
            if (mac == null || mac.Trim().Length == 0) return;
            var _existed = GetUdpConnectionByMac(mac);
            if (_existed != null) {
                lock (_resendList) {
                    _resendList.Remove(_existed);
                }
            }
        }

        /// <summary>
        /// 通过设备Mac获取当前待发送Udp请求链接
        /// </summary>
        /// <param name="mac"></param>
        /// <returns></returns>
        public UdpConnection GetUdpConnectionByMac(string mac) {
            if (mac == null || mac.Trim().Length == 0) return null;
            if (_resendList != null) {
                lock (_resendList) {
                    var _items = _resendList.Where(item => item.Mac == mac)?.ToList();
                    if (_items != null && _items.Count > 0) {
                        return _items[0];
                    }
                }
            }
            return null;
        }

        public bool Start() {
            if (_chkTimer != null && !IsRunning) {
                _chkTimer.Start();
                IsRunning = true;
            }
            return IsRunning;
        }

        public bool Stop() {
            if (_chkTimer != null) {
                _chkTimer.Stop();
                IsRunning = false;
            }
            return !IsRunning;
        }

        private void OnSend(object sender, ElapsedEventArgs e) {
            // Set on every tick because the timer keeps firing after IsRunning has been cleared
            // elsewhere.
            IsRunning = true;
            if (UdpServer.Instance == null) return;

            if (_resendList != null) {
                lock (_resendList) {
                    var _sendedCount5Macs = new List<UdpConnection>();
                    foreach (var item in _resendList) {
                        // A count of 5 or more means no further resend. Anything below is queued
                        // on the server again, which raises its count when it sends.
                        if (item.SendedCount >= 5) _sendedCount5Macs.Add(item); 
                        else UdpServer.Instance.AddRequest(item);                        
                    }

                    // 发送次数已满5次的进行判断 并且进入异常列表 标记为离线状态
                    if (_sendedCount5Macs.Count > 0) {
                        var _alertDict = new Dictionary<string, List<AlertEntity>>();
                        foreach (var item in _sendedCount5Macs) {
                            // Removing entries inside the foreach above would throw, so they are
                            // collected first and removed here.
                            _resendList.Remove(item); // 转入离线判定逻辑 删除记录
                            string _ownerId = DeviceUtil.GetOwnerIdByMac(item.Mac);
                            // Devices with no owner are dropped without any alert.
                            if (_ownerId != null) {
                                // 制作离线报警，不仅标记异常状态，还要进行相关邮件和报警界面提醒
                                AlertEntity _alertEntity = new AlertEntity();
                                _alertEntity.OwnerId = _ownerId;
                                _alertEntity.Mac = item.Mac;
                                _alertEntity.Level = AlertLevel.LEVEL_LOW;
                                _alertEntity.Type = WarnType.DEVICE_OFF;
                                if (_alertDict == null) _alertDict = new Dictionary<string, List<AlertEntity>>();
                                // Alerts are grouped by owner so each owner's alert list is
                                // written once per tick.
                                if (_alertDict.Keys == null || !_alertDict.Keys.Contains(_ownerId)) _alertDict.Add(_ownerId, new List<AlertEntity>() { _alertEntity });
                                else _alertDict[_ownerId].Add(_alertEntity);
                                MailService.Instance.AddAlert(_alertEntity);
                            }
                        }
                        if (_alertDict.Count > 0) {
                            foreach (var _alert in _alertDict) {
                                AlertProxy _alertProxy = new AlertProxy(_alert.Key);
                                _alertProxy.AddAlerts(_alert.Value);
                            }
                        }

                    }
                }
            }
        }
    }
}
