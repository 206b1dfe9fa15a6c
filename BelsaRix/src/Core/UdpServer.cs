using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

using MiraLin.Entity.Acs;

using BelsaRix.AcsServer;
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Config;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Network;

namespace BelsaRix.Core
{
    /// <summary>
    /// Sends UDP connection requests to devices and receives their packets on port 3478. It is a
    /// singleton, and only exists when the port could be taken.
    /// </summary>
    public class UdpServer : StatusMonitor
    {
        private const int PORT = 3478;
        private static UdpServer _udpServer = null;
        private UdpClient _udpClient = null;
        private Queue<UdpConnection> _pendingRequestPool = null;
        private Thread _processThread = null;
        private Thread _receiveThread = null;

        public bool PortAvailable { get; private set; }

        private bool _isRunning = false;
        private int _spend = 0;

        public UdpResender Resender { get; private set; }

        /// <summary>
        /// 指明当UDP响应包回复后，依据响应包返回的MAC地址设置响应包的Mac变量，并依据再依据此次UDP包发起过程是否出问题设置Response变量
        /// </summary>
        /// <param name="response"></param>
        public delegate void UdpResponseHandler(UdpResponse response);

        /// <summary>
        /// 当绑定成功，在UdpResponse中设置已进行UDP请求的设备Mac地址
        /// /// </summary>
        public event UdpResponseHandler ReceiveUdpResponse;

        #region 单例实现
        /// <summary>
        /// Returns null, and clears the cached instance, when the port could not be bound. A later
        /// call then tries to build it again.
        /// </summary>
        public static UdpServer GetInstance() {
            if (_udpServer == null)
                _udpServer = new UdpServer();
            if (!_udpServer.PortAvailable)
                _udpServer = null;
            return _udpServer;
        }

        /// <summary>
        /// Does not create the instance. It stays null until GetInstance succeeds.
        /// </summary>
        public static UdpServer Instance {
            get { return _udpServer; }
        }

        private UdpServer() {
            // Up to 10 tries, 100 ms apart. From the sixth try on (_i > 5), other processes
            // holding the port are also killed before the check.
            for (int _count = 10, _i = 0; _i < _count; _i++) {
                if (_i > _count / 2) PortUtil.KillDirtyProcesses();// 杀进程
                if (PortUtil.PortInUse(PORT)) PortUtil.ForceKeep(PORT);
                else {
                    this.PortAvailable = true;
                    break;
                }
                Thread.Sleep(100);
            }

            if (PortAvailable) {
                string _ip = NetworkUtil.GetServerIp();
                // With no configured server IP the socket binds to every interface.
                IPAddress _localhost = _ip == null ? IPAddress.Any : IPAddress.Parse(_ip);
                IPEndPoint _udpLocalEP = new IPEndPoint(_localhost, PORT);
                // The threads are only created here. Nothing runs until ForceStart.
                _udpClient = new UdpClient(_udpLocalEP);

                Resender = new UdpResender();
                _pendingRequestPool = new Queue<UdpConnection>();
                _receiveThread = new Thread(ReceiveIncomingUdp);
                _processThread = new Thread(SendUdpRequest);
            }
        }
        #endregion

        #region 接受udp请求的数据包线程及方法
        /// <summary>
        /// 监听线程
        /// </summary>
        private void ReceiveIncomingUdp() {
            while (_isRunning) {
                IPEndPoint _receiveIPEndPoint = new IPEndPoint(IPAddress.Any, 0);
                byte[] _receiveDataBytes = null;
                try {
                    // Receive blocks. Errors are swallowed and treated like an empty read, so the
                    // loop keeps going.
                    _receiveDataBytes = _udpClient.Receive(ref _receiveIPEndPoint);
                } catch {

                }
                if (_receiveDataBytes == null || _receiveDataBytes.Length == 0) {
                    Thread.Sleep(1);
                } else {
                    string _receiveString = Encoding.UTF8.GetString(_receiveDataBytes, 0, _receiveDataBytes.Length);
                    if (_receiveString != null && _receiveString.Trim().Length > 0) {
                        UdpPacket _udpPkg = new UdpPacket();
                        _udpPkg.RemoteEndPoint = _receiveIPEndPoint;
                        _udpPkg.PacketContent = _receiveString;
                        Manage.Instance?.NewPacket(_udpPkg);
                    }
                    // Every non-empty datagram gets a "200OK" answer, even one whose text is
                    // blank.
                    Reply(_receiveIPEndPoint);
                }
            }
        }

        private void Reply(IPEndPoint endPoint) {
            FastRequest(endPoint, "200OK");
        }

        /// <summary>
        /// 快速数据请求 不用解析
        /// </summary>
        /// <param name="endPoint"></param>
        /// <param name="reqMsg"></param>
        public void FastRequest(IPEndPoint endPoint, string reqMsg=null) {
            if (endPoint != null) {
                string _reqAddress = endPoint.Address.ToString() + ":" + endPoint.Port;
                // With no message given, a default connection-request line built from the
                // endpoint's address and port is sent.
                if (reqMsg == null || reqMsg.Trim().Length == 0)
                    reqMsg = "GET http://" + _reqAddress + "?ts=1120673700&id=1234&un=CPE57689&cn=XTGRWIPC6D3IPXS3&sig=3545F7B5820D76A3DF45A3A509DA8D8C38F13512 HTTP/1.1";
                byte[] _sendDataBytes = Encoding.UTF8.GetBytes(reqMsg);
                try {
                    _udpClient.Send(_sendDataBytes, _sendDataBytes.Length, endPoint);
                } catch (Exception e) {
                    Logger.Trace("UDPServer", "FastRequest Error: " + e.Message + Environment.NewLine + "［InnerException］" + e.InnerException
                            + Environment.NewLine + "［Source］" + e.Source + Environment.NewLine + "［TargetSite］" + e.TargetSite + Environment.NewLine + "［StackTrace］" + e.StackTrace,
                            LogType.DEBUG);
                }
            }
        }

        #endregion

        #region 发送udp请求的消息处理线程及方法
        /// <summary>
        /// 工作线程
        /// </summary>
        private void SendUdpRequest() {
            while (_isRunning) {
                // The count is read without the lock. Only this thread dequeues, so the queue is
                // non-empty by the time it dequeues.
                if (_pendingRequestPool.Count == 0) Thread.Sleep(1);
                else {
                    UdpConnection _udpConnection = null;
                    lock (_pendingRequestPool) {
                        _udpConnection = _pendingRequestPool.Dequeue();
                    }
                    if (_udpConnection != null) {
                        //记录耗时
                        DateTime _start = System.DateTime.Now;
                        RequestCpe(_udpConnection);
                        DateTime _endTime = System.DateTime.Now;
                        var _spanTime = _endTime - _start;
                        // Milliseconds is only the millisecond part of the span, so 1.2 s is
                        // stored as 200.
                        _spend = _spanTime.Milliseconds;
                    }
                }
            }
        }

        private void RequestCpe(UdpConnection udpConnection) {
            bool _response = false;
            IPEndPoint _endPoint = GetRemoteIPEndPoing(udpConnection);
            if (_endPoint != null) {
                string _reqMsg = "GET http://" + udpConnection.UdpConnReqAddr + "?ts=1120673700&id=1234&un=CPE57689&cn=XTGRWIPC6D3IPXS3&sig=3545F7B5820D76A3DF45A3A509DA8D8C38F13512 HTTP/1.1";
                byte[] _sendDataBytes = Encoding.UTF8.GetBytes(_reqMsg);
                try {
                    _udpClient.Send(_sendDataBytes, _sendDataBytes.Length, _endPoint);
                    // True means the send did not throw. It does not mean the device answered.
                    _response = true;
                    // The count only grows on a successful send, so failed sends never bring a
                    // device closer to the five-try offline alert.
                    udpConnection.SendedCount++;
                } catch (Exception e) {
                    Logger.Trace("UDPServer", "RequestCpe Error: " + e.Message + Environment.NewLine + "［InnerException］" + e.InnerException
                            + Environment.NewLine + "［Source］" + e.Source + Environment.NewLine + "［TargetSite］" + e.TargetSite + Environment.NewLine + "［StackTrace］" + e.StackTrace,
                            false, LogType.WARN);
                }
                //加入重发队列
                Resender.AddResendUdpRequest(udpConnection);
            }
            // Subscribers are told the outcome even when no endpoint could be found, with false.
            if (ReceiveUdpResponse != null) {
                UdpResponse response = new UdpResponse(udpConnection.Mac, _response);
                ReceiveUdpResponse(response);
            }
        }
        #endregion
        #region 报告状态
        public ModuleStatus ReportStatus() {
            ModuleStatus _moduleStatus = new ModuleStatus();
            _moduleStatus.ClassName = MethodInfo.GetCurrentMethod().DeclaringType.FullName;
            _moduleStatus.ModuleName = LangHelper.GetLangByKey(null, "HS_CTRL");//消息监听与发送模块
            _moduleStatus.Enable = _isRunning;
            _moduleStatus.PendingSize = _pendingRequestPool == null ? 0 : _pendingRequestPool.Count;
            // The remark is left out until a first request has been timed with a nonzero result.
            _moduleStatus.Remark = _spend > 0 ? LangHelper.GetLangByKey(null, "HS_SPEND_TIME") + ": " + _spend + "(" + LangHelper.GetLangByKey(null, "HS_MS") + ")" : null;
            return _moduleStatus;
        }
        #endregion
        #region 启动和关闭
        /// <summary>
        /// 消息管理器当前运行状态
        /// </summary>
        /// <returns></returns>
        public bool InRunning() {
            return _isRunning;
        }

        /// <summary>
        /// 强制启动
        /// </summary>
        /// <returns></returns>
        public bool ForceStart() {
            _isRunning = true;
            if (_receiveThread == null) _receiveThread = new Thread(ReceiveIncomingUdp);
            // A stopped thread cannot be restarted, so this call throws if an old, stopped thread
            // object is still held. ForceStop clears the references to avoid that.
            if (_receiveThread.ThreadState == ThreadState.Unstarted || _receiveThread.ThreadState == ThreadState.Stopped)
                _receiveThread.Start();
            if (_processThread == null) _processThread = new Thread(SendUdpRequest);
            if (_processThread.ThreadState == ThreadState.Unstarted || _processThread.ThreadState == ThreadState.Stopped)
                _processThread.Start();
            return _isRunning;
        }

        /// <summary>
        /// 强制停止
        /// </summary>
        /// <returns></returns>
        public bool ForceStop() {
            // The flag is cleared first so that the loops end. Abort then ends any thread still
            // blocked in Receive or Sleep.
            _isRunning = false;
            if (_receiveThread != null) {
                _receiveThread.Abort();
                _receiveThread = null;
            }
            if (_processThread != null) {
                _processThread.Abort();
                _processThread = null;
            }
            return !_isRunning;
        }
        #endregion

        /// <summary>
        /// 加入待发送请求队列
        /// </summary>
        /// <param name="udpConnection"></param>
        public void AddRequest(UdpConnection udpConnection) {
            if (udpConnection == null)
                return;
            // 修正发送地址
            CpeEntity _displayEntity = Manage.Instance?.GetCpeByMac(udpConnection.Mac);
            // The queued address is replaced with the one currently known for the device, because
            // it may have changed since the request was queued.
            if (_displayEntity != null && _displayEntity.UdpConnReqAddress != udpConnection.UdpConnReqAddr) udpConnection.UdpConnReqAddr = _displayEntity.UdpConnReqAddress;
            lock (_pendingRequestPool) {
                _pendingRequestPool.Enqueue(udpConnection);
            }
        }

        /// <summary>
        /// 加入待发送请求队列
        /// </summary>
        /// <param name="mac"></param>
        public bool AddRequest(string mac) {
            // 设备不在冲突列表才允许手动发送UDP请求
            CpeEntity _conflict = Manage.Instance?.ConflictCollection?.GetConflictCpe(mac);
            if (_conflict != null) return false;
            CpeEntity _cpe = Manage.Instance?.GetCpeByMac(mac);
            if (_cpe != null) {
                if (_cpe.UdpConnReqAddress != null) {
                    lock (_pendingRequestPool) {
                        UdpConnection _connection = new UdpConnection(mac, _cpe.UdpConnReqAddress);
                        _pendingRequestPool.Enqueue(_connection);
                    }
                    return true;
                }
            }
            // Reached when the device or its address is unknown. Listeners get a failed response
            // so they are not left waiting.
            if (ReceiveUdpResponse != null) {
                UdpResponse response = new UdpResponse(mac, false);
                ReceiveUdpResponse(response);
            }

            return false;
        }

        /// <summary>
        /// 直接发送一个待定消息包
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="extMsg"></param>
        public void AddUrgentRequest(string mac, string extMsg) {
            CpeEntity _cpe = Manage.Instance?.GetCpeByMac(mac);
            if (_cpe != null) {
                if (_cpe.UdpConnReqAddress != null) {
                    UdpConnection _connection = new UdpConnection(mac, _cpe.UdpConnReqAddress);
                    IPEndPoint _endPoint = GetRemoteIPEndPoing(_connection);
                    if (_endPoint != null) {
                        // extMsg is appended straight to the query string, so it has to begin with
                        // its own separator.
                        string _reqMsg = "GET http://" + _endPoint.Address.ToString() + ":" + _endPoint.Port + "?ts=1120673700&id=1234&un=CPE57689&cn=XTGRWIPC6D3IPXS3&sig=3545F7B5820D76A3DF45A3A509DA8D8C38F13512" + extMsg + " HTTP/1.1";
                        FastRequest(_endPoint, _reqMsg);
                    }
                }
            }
        }

        /// <summary>
        /// 发送冲突报文，使得设备重新上线
        /// </summary>
        /// <param name="mac"></param>
        /// <param name="endPoint"></param>
        public void ConflictRequest(string mac, IPEndPoint endPoint) {
            // Queues a SetParameterValues setting the heartbeat interval to 25, then wakes the
            // device so it connects and picks the request up.
            string _parameterKey = "InternetGatewayDevice.X_VENDOR_SPECIFIC.Time.HeartbeatInterval";
            ParameterValueStruct _parameterValueStruct = new ParameterValueStruct(_parameterKey, 25, "unsignedInt");
            ParameterValueStructList _parameterValueStructList = new ParameterValueStructList();
            _parameterValueStructList.Add(_parameterValueStruct);
            //现在先为RequestId进行赋值
            string _requestIdRef = AcsUtil.GetRequestId(mac);
            SetParameterValues _setParameterValues = new SetParameterValues();
            _setParameterValues.M_ParameterList.AddParamValues(_parameterValueStructList.ToList());
            _setParameterValues.RequestId = _requestIdRef;
            // The process control is created if none exists, so the queued request has a place to
            // wait for the device's next session.
            AcsProcessControl _processControl = AcsProcessControlManager.GetInstance().GetProcessControl(mac, true);

            if (_processControl == null) {
                _processControl = new AcsProcessControl(mac, "urn:dslforum-org:cwmp-1-0");
                _processControl.Mac = mac;
                AcsProcessControlManager.GetInstance().AddProcessControl(_processControl);
            }
            _processControl.AddAcsRequestMethod(_setParameterValues);

            FastRequest(endPoint);
        }

        /// <summary>
        /// 获取终端IP和端口
        /// </summary>
        /// <param name="udpConnection"></param>
        /// <returns></returns>
        private IPEndPoint GetRemoteIPEndPoing(UdpConnection udpConnection) {
            if (udpConnection == null) return null;
            IPEndPoint _remoteEP = null;
            if (Manage.Instance != null) {
                // The endpoint the device last connected from comes first. The stored request
                // address is only used when that is missing.
                _remoteEP = Manage.Instance.GetConnectEndPoint(udpConnection.Mac);
            }
            if (_remoteEP == null) {
                string _reqAddress = udpConnection.UdpConnReqAddr;
                if (_reqAddress != null && _reqAddress.Trim().Length > 0) {
                    if (!_reqAddress.Contains("http://")) {
                        _reqAddress = "http://" + _reqAddress;
                    }
                    Uri _uri;
                    IPAddress _hostIp;
                    // A host that is a name rather than an IP, or a malformed address, gives no
                    // endpoint.
                    if (Uri.TryCreate(_reqAddress, UriKind.Absolute, out _uri) && IPAddress.TryParse(_uri.Host, out _hostIp))
                        _remoteEP = new IPEndPoint(_hostIp, _uri.Port);
                }
            }
            return _remoteEP;
        }
    }
}
