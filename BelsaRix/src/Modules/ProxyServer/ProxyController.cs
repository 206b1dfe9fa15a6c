using Sylara.Web.Proxy;
using Sylara.Web.Proxy.EventArguments;
using Sylara.Web.Proxy.Ext;
using Sylara.Web.Proxy.Models;
using BelsaRix.Core;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Network;
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Timers;

namespace BelsaRix.Modules.ProxyServer
{
    /// <summary>
    /// 提供代理服务的配置功能
    /// </summary>
    public class ProxyController : StatusMonitor
    {
        public delegate void NewCpeHandShakeOccurHandler(SessionInfo sessionInfo);

        public event NewCpeHandShakeOccurHandler NewCpeHandShakeOccurEvent;

        public Sylara.Web.Proxy.ProxyServer ProxyServer
        {
            get; private set;
        }


        public const int OFFLINE_INTERVAL = 300;
        private const int LISTEN_PORT = 30000;
        private const int PORT = 9999;
        private const int MAX_USER_SESSIONS = 3;  //同时刻一个账号能够建立的最大连接数

        private int _metaPort = 0;
        private int _lastSessionNumber = 0;
        private Dictionary<string, SessionListItem> _sessionDictionary = null;
        private Dictionary<int, RequestClient> _reqClientDict = null;
        public ObservableCollection<SessionListItem> Sessions { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        private ProxyController()
        {
            _sessionDictionary = new Dictionary<string, SessionListItem>();
            _reqClientDict = new Dictionary<int, RequestClient>();
            Sessions = new ObservableCollection<SessionListItem>();
        }

        private static ProxyController _proxyCtrller = null;
        /// <summary>
        /// 创建WebProxy单实例
        /// </summary>
        /// <returns>WebProxy单实例</returns>
        public static ProxyController GetInstance()
        {
            if (_proxyCtrller == null)
                _proxyCtrller = new ProxyController();
            return _proxyCtrller;
        }

        public static ProxyController Instance
        {
            get
            {
                return _proxyCtrller;
            }
        }

        public Dictionary<int, RequestClient> ReqClientDict
        {
            get
            {
                return _reqClientDict;
            }
        }

        public void RemoveSessionCache(SessionInfo sessionInfo)
        {
            if (sessionInfo == null)
                return;
            string keyPrefix = sessionInfo.RemoteIp + ":" + sessionInfo.RemotePort;
            lock (_sessionDictionary)
            {
                foreach (KeyValuePair<string, SessionListItem> kv in _sessionDictionary.ToList())
                {
                    if (kv.Key.Contains(keyPrefix))
                    {
                        _sessionDictionary.Remove(kv.Key);
                    }
                }
            }
        }

        public bool TryGetUserPort(string mac, string username, out int port, out string errMsg, out bool clientExisted)
        {
            port = 0;
            errMsg = null;
            clientExisted = false;
            if (mac == null || mac.Trim().Length == 0 || username == null || username.Trim().Length == 0)
            {
                return false;
            }
            List<RequestClient> reqClients = GetRequestClients(username);
            RequestClient reqClient = (reqClients != null ? reqClients.Where(r => r.DeviceMac == mac).FirstOrDefault() : null);
            if (reqClient != null)
            {
                clientExisted = true;
                port = reqClient.Port;
                return true;
            }
            else if (reqClients == null || reqClients.Count < MAX_USER_SESSIONS) //允许建立多条通道
            {
                RequestClient client = new RequestClient();
                client.Username = username;
                client.DeviceMac = mac;
                client.LastActiveTime = TimeUtil.CurrentTimeStamp;
                if (_reqClientDict.Count == 0)
                {
                    port = _metaPort;
                }
                else
                {
                    port = GetAvailablePort(PORT);
                }
                client.Port = port;
                lock (_reqClientDict)
                {
                    if (!_reqClientDict.Keys.Contains(port))
                        _reqClientDict.Add(port, client);
                }
                AddListener(port);
                return true;
            }
            errMsg = LangHelper.GetLangByKey(null, "DV_TIP_REVERSE_FULL", "") + " " + MAX_USER_SESSIONS;
            return false;
        }

        private RequestClient GetRequestClientByPort(int port)
        {
            if (_reqClientDict.Count == 0)
                return null;
            lock (_reqClientDict)
            {
                foreach (var client in _reqClientDict.Values)
                {
                    if (client.Port == port)
                        return client;
                }
            }
            return null;
        }


        private void UpdateRequestClient(int port)
        {
            RequestClient client = GetRequestClientByPort(port);
            if (client != null)
                client.LastActiveTime = TimeUtil.CurrentTimeStamp;
        }

        private RequestClient GetIdelRequestClient()
        {
            if (_reqClientDict.Count == 0)
                return null;
            lock (_reqClientDict)
            {
                foreach (var client in _reqClientDict.Values)
                {
                    if (client.IsIdel)
                        return client;
                }
            }
            return null;
        }

        private List<RequestClient> GetRequestClients(string username)
        {
            if (username == null || username.Trim().Length == 0)
                return null;
            if (_reqClientDict.Count == 0)
                return null;
            lock (_reqClientDict)
            {
                IEnumerable<RequestClient> clients = _reqClientDict.Values.Where(r => r.Username == username);
                return clients != null ? clients.ToList() : null;
            }
        }

        #region CPE发起通信服务

        public int SetupCpeListener()
        {
            int port = GetAvailablePort(LISTEN_PORT);
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                listener.BeginAcceptTcpClient(new AsyncCallback(onAcceptConnection), listener);
            }
            catch
            {
                return 0;
            }
            return port;
        }

        private void onAcceptConnection(IAsyncResult asyn)
        {
            TcpListener listener = (TcpListener)asyn.AsyncState;
            TcpClient tcpClient = null;
            try
            {
                tcpClient = listener.EndAcceptTcpClient(asyn);
            }
            catch
            {
                return;
            }
            if (tcpClient != null)
            {
                SessionInfo sessionInfo = ParseCpeShake(tcpClient);
                if (sessionInfo != null)
                {
                    if (NewCpeHandShakeOccurEvent != null)
                        NewCpeHandShakeOccurEvent.Invoke(sessionInfo);
                }
                tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);

                byte[] bytes = UTF8Encoding.UTF8.GetBytes("200OK");
                tcpClient.GetStream().Write(bytes, 0, bytes.Length);
                listener.Stop();
                listener.Server.Dispose();
            }
        }

        private SessionInfo ParseCpeShake(TcpClient tcpClient)
        {
            int localPort = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Port;
            string remoteIp = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();
            int remotePort = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Port;

            byte[] recvBuf = new byte[4096];
            int nBytesRec = tcpClient.Client.Receive(recvBuf, recvBuf.Length, SocketFlags.None);
            string recvStr = UTF8Encoding.UTF8.GetString(recvBuf, 0, nBytesRec);

            if (recvStr == null || recvStr.Trim().Length == 0)
                return null;
            string deviceIp = null, mac = null;
            string[] arr = recvStr.Split('&');
            foreach (string item in arr)
            {
                string[] val = item.Split('=');
                if (val.Length == 2)
                {
                    switch (val[0])
                    {
                        case "iP":
                            deviceIp = val[1].Trim();
                            break;
                        case "mac":
                            mac = val[1].Trim();
                            break;
                    }
                }
            }
            SessionInfo sessionInfo = new SessionInfo();
            sessionInfo.DeviceIp = deviceIp;
            sessionInfo.DeviceMac = mac;
            sessionInfo.RemoteIp = remoteIp;
            sessionInfo.RemotePort = remotePort;
            sessionInfo.LocalPort = localPort;
            sessionInfo.Client = tcpClient;
            return sessionInfo;
        }
        #endregion


        #region 代理服务控制

        private void AddListener(int port)
        {
            ExplicitProxyEndPoint proxyEntity = new ExplicitProxyEndPoint(IPAddress.Any, port, true);
            ProxyServer.AddEndPoint(proxyEntity);
        }

        private int GetAvailablePort(int startPort)
        {
            int port = startPort;
            while (PortUtil.PortInUse(port))
            {
                port = PortUtil.GetNextPort(port);
            }
            return port;
        }

        #endregion

        #region 代理信息配置

        private async Task BeforeTunnelConnectRequest(object sender, TunnelConnectSessionEventArgs e)
        {
            await Task.Run(() => AddSession(e));
        }

        private async Task BeforeTunnelConnectResponse(object sender, TunnelConnectSessionEventArgs e)
        {
            await Task.Run(() =>
            {
                string sessionCacheKey = e.WebSession.Request.Host + e.WebSession.Request.HttpCmd;
                SessionListItem existingItem = null;
                if (_sessionDictionary.TryGetValue(sessionCacheKey, out existingItem))
                {
                    existingItem.Update();
                }
            });
        }

        private async Task BeforeRequest(object sender, SessionEventArgs e)
        {
            await Task.Run(async () =>
            {
                SessionListItem item = null;
                string sessionCacheKey = e.WebSession.Request.Host + e.WebSession.Request.HttpCmd;
                if (_sessionDictionary.TryGetValue(sessionCacheKey, out item))
                {
                    if (item.WebSession.Response.IsBodyCached)
                    {
                        e.WebSession.Response = item.WebSession.Response;
                    }
                }
                else
                {
                    if (!e.WebSession.Request.HttpCmd.StartsWith("POST")) //过滤掉POST请求
                    {
                        item = AddSession(e);
                    }
                    if (e.WebSession.Request.HasBody)
                    {
                        e.WebSession.Request.KeepBody = true;
                        await e.GetRequestBody();
                    }
                }
            });
        }

        private async Task BeforeResponse(object sender, SessionEventArgs e)
        {
            string sessionCacheKey = e.WebSession.Request.Host + e.WebSession.Request.HttpCmd;
            if (e.WebSession.Request.HttpCmd.StartsWith("POST"))
            {
                lock (_sessionDictionary)
                {
                    _sessionDictionary.Remove(sessionCacheKey.Replace("POST", "GET")); //移除配套的GET请求
                }
            }

            if (e.WebSession.Response.HasBody)
            {
                e.WebSession.Response.KeepBody = true;
                await e.GetResponseBody();

                await Task.Run(() =>
                {
                    SessionListItem existingItem = null;
                    if (_sessionDictionary.TryGetValue(sessionCacheKey, out existingItem))
                    {
                        existingItem.Update();
                        if (existingItem.WebSession.Response.IsBodyRead
                            && existingItem.WebSession.Response.Body != null
                            && existingItem.WebSession.Response.Body.Length != 0)
                        {
                            existingItem.WebSession.Response.IsBodyCached = true;
                        }
                    }
                });
            }
        }

        private async Task AfterResponse(object sender, SessionEventArgs e)
        {
            await Task.Run(() =>
            {
                //添加异常
                string sessionCacheKey = e.WebSession.Request.Host + e.WebSession.Request.HttpCmd;
                SessionListItem existingItem = null;
                if (_sessionDictionary.TryGetValue(sessionCacheKey, out existingItem))
                {
                    existingItem.Exception = e.Exception;
                }
            });
            ProxyServer.SetClientHdlIsFinishedOne(e.LocalEndPoint.Port, true);
            UpdateRequestClient(e.LocalEndPoint.Port);
        }


        private SessionListItem AddSession(SessionEventArgsBase e)
        {
            SessionListItem item = CreateSessionListItem(e);
            Sessions.Add(item);
            string sessionCacheKey = e.WebSession.Request.Host + e.WebSession.Request.HttpCmd;
            lock (_sessionDictionary)
            {
                _sessionDictionary.Add(sessionCacheKey, item);
            }
            return item;
        }

        private SessionListItem CreateSessionListItem(SessionEventArgsBase e)
        {
            _lastSessionNumber++;
            bool isTunnelConnect = e is TunnelConnectSessionEventArgs;
            SessionListItem item = new SessionListItem()
            {
                Number = _lastSessionNumber,
                WebSession = e.WebSession,
                IsTunnelConnect = isTunnelConnect
            };
            string sessionCacheKey = e.WebSession.Request.Host + e.WebSession.Request.HttpCmd;
            if (isTunnelConnect || e.WebSession.Request.UpgradeToWebSocket)
            {
                e.DataReceived += (object sender, StreamExtended.Network.DataEventArgs args) =>
                {
                    SessionEventArgs eventArgs = (SessionEventArgs)sender;
                    SessionListItem existingItem = null;
                    if (_sessionDictionary.TryGetValue(sessionCacheKey, out existingItem))
                    {
                        existingItem.ReceivedDataCount += args.Count;
                    }
                };
                e.DataSent += (object sender, StreamExtended.Network.DataEventArgs args) =>
                {
                    SessionEventArgs eventArgs = (SessionEventArgs)sender;
                    SessionListItem existingItem = null;
                    if (_sessionDictionary.TryGetValue(sessionCacheKey, out existingItem))
                    {
                        existingItem.SentDataCount += args.Count;
                    }
                };
            }
            item.Update();
            return item;
        }

        #endregion

        #region 模块状态报告
        public ModuleStatus ReportStatus()
        {
            ModuleStatus ms = new ModuleStatus();
            ms.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            ms.ModuleName = LangHelper.GetLangByKey(null, "HS_PROXY_SRV", "");
            ms.Enable = InRunning();
            return ms;
        }

        public bool InRunning()
        {
            return this.ProxyServer != null ? this.ProxyServer.HdlerRunning : false;
        }

        public bool ForceStart()
        {
            this.ProxyServer = new Sylara.Web.Proxy.ProxyServer(true, false, false);
            this.ProxyServer.ForwardToUpstreamGateway = true;
            _metaPort = GetAvailablePort(PORT);

            // 创建一个HTTP代理服务节点，使用特定的端口号
            ExplicitProxyEndPoint proxyEntity = new ExplicitProxyEndPoint(IPAddress.Any, _metaPort, true);

            // 代理请求事件
            ProxyServer.BeforeRequest += BeforeRequest;
            // 代理响应事件
            ProxyServer.BeforeResponse += BeforeResponse;
            // 代理响应完成事件
            ProxyServer.AfterResponse += AfterResponse;

            // 添加proxy代理通信节点
            ProxyServer.AddEndPoint(proxyEntity);
            // 启动通信节点
            ProxyServer.Start();
            //启动信息管理调度服务
            ProxyService.GetInstance().Start();
            return ProxyServer.HdlerRunning;
        }

        public bool ForceStop()
        {
            ProxyServer.HdlerRunning = false;
            return !ProxyServer.HdlerRunning;
        }
        #endregion
    }


    public class ProxyService
    {
        private const int INTERVAL = 60000; //离线检测时间间隔, unit:ms

        private Timer _proxyTimer = null;
        private ProxyController _proxyCtrller = null;
        private static ProxyService _proxyService = null;
        private object _resourceLock = new object();

        private ProxyService()
        {
            _proxyTimer = new Timer();
            _proxyTimer.Interval = INTERVAL;
            _proxyTimer.Elapsed += CheckRequest;
            _proxyTimer.Disposed += (object sender, EventArgs e) =>
            {
                Running = false;
            };
            _proxyCtrller = ProxyController.GetInstance();

            SessionManager.DestroyResourceEvent += DestroySessionResource;
        }

        public static ProxyService GetInstance()
        {
            if (_proxyService == null)
                _proxyService = new ProxyService();
            return _proxyService;
        }

        public bool Running
        {
            get; private set;
        }

        public bool Start()
        {
            if (Running)
                return Running;
            Running = true;
            if (_proxyTimer != null)
                _proxyTimer.Start();
            return Running;
        }

        public bool Stop()
        {
            Running = false;
            if (_proxyTimer != null)
                _proxyTimer.Stop();
            return !Running;
        }

        private void CheckRequest(object sender, ElapsedEventArgs e)
        {
            Dictionary<int, RequestClient> reqClients = _proxyCtrller.ReqClientDict;
            if (reqClients == null || reqClients.Count == 0)
                return;
            foreach (KeyValuePair<int, RequestClient> kv in reqClients.ToList())
            {
                if (kv.Value != null && kv.Value.Offline)
                {
                    lock (reqClients)
                    {
                        reqClients.Remove(kv.Key);
                    }
                    lock (_resourceLock)
                    {
                        DestroySessionResource(kv.Key);
                    }
                }
            }
        }

        public void DestroySessionResource(int port)
        {
            List<ProxyEndPoint> endpoints = _proxyCtrller.ProxyServer.ProxyEndPoints;
            if (endpoints != null && endpoints.Count > 0)
            {
                var point = endpoints.FirstOrDefault(p => p.Port == port);
                if (point != null)
                {
                    _proxyCtrller.ProxyServer.RemoveEndPoint(point);
                }
            }
            //脱围
            _proxyCtrller.ProxyServer.DestroyThread(port);
            SessionInfo sessionInfo = SessionManager.GetInstance().GetSessionInfoByPort(port);
            if (sessionInfo != null)
            {
                SessionManager.Instance.DeleteSessionInfoByPort(port);
                _proxyCtrller.RemoveSessionCache(sessionInfo);
                try
                {
                    sessionInfo.Connection?.Dispose();
                    sessionInfo.Client?.Close(); //必须在上面两步执行之后才能关闭，否则可能导致反向代理转发引发不可预料的异常
                    sessionInfo = null;
                }
                catch
                {
                }
            }
        }
    }


    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        public NotifyPropertyChangedInvocatorAttribute() { }

        public NotifyPropertyChangedInvocatorAttribute([NotNull] string parameterName)
        {
            ParameterName = parameterName;
        }

        [CanBeNull]
        public string ParameterName { get; }
    }

    [AttributeUsage(
      AttributeTargets.Method
            | AttributeTargets.Parameter
            | AttributeTargets.Property
            | AttributeTargets.Delegate
            | AttributeTargets.Field
            | AttributeTargets.Event
            | AttributeTargets.Interface
            | AttributeTargets.Class
            | AttributeTargets.GenericParameter
    )]
    public sealed class CanBeNullAttribute : Attribute { }



    [AttributeUsage(
      AttributeTargets.Method
            | AttributeTargets.Parameter
            | AttributeTargets.Property
            | AttributeTargets.Delegate
            | AttributeTargets.Field
            | AttributeTargets.Event
            | AttributeTargets.Interface
            | AttributeTargets.Class
            | AttributeTargets.GenericParameter
    )]
    public sealed class NotNullAttribute : Attribute { }
}
