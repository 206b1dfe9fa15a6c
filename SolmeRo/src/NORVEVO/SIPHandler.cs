/*
 * Runs the SIP side of device management as a single instance. Setup binds a LumiSoft SIP stack on
 * UDP and a multicast receiver to one port. SUBSCRIBE requests from either are flattened into a
 * key:value string and passed to RequestHandler.HdlReq, and every unicast request is answered 200
 * OK. The public Notify methods queue INotify items in a shared priority queue. A thread started
 * by Setup drains that queue, sending each item as a SIP NOTIFY while fewer than 50 sends are in
 * flight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using LumiSoft.Net;
using LumiSoft.Net.SIP.Message;
using LumiSoft.Net.SIP.Stack;
using System.Net;
using SolmeRo.Utils;
using System.Net.Sockets;
using System.Configuration;

namespace SolmeRo.NORVEVO
{
    class SIPHandler : IDisposable
    {
        /// <summary>
        /// Local port used by every send; set by Setup.
        /// </summary>
        static int sipPort = 0;
        /// <summary>
        /// Count of NOTIFY requests started but not yet completed, changed only through
        /// Interlocked; SendNotify waits while it is at MAX_CONCURRENT.
        /// </summary>
        static int inProcNum = 0;
        static SIPHandler sipHandler = null;

        const int MAX_CONCURRENT = 50;

        Thread notifyProcess = null;

        SIP_Stack sipStack = null;
        RequestHandler reqHandler = null;
        MulticastRcvr multicastRcvr = null;

        string _userId = null;
        static PriorityQueue<INotify> priorityQueue = null;

        object queueLock = null;

        public RequestHandler ReqHandler { get { return reqHandler; } }

        private SIPHandler(string userId, bool updateDbEnable)
        {
            _userId = userId;
            // Created as a foreground thread; Setup starts it and Teardown aborts it.
            notifyProcess = new Thread(SendNotify);
            queueLock = new object();
            priorityQueue = new PriorityQueue<INotify>(new NComparer());
            NetworkUtil.NetworkListenerInit();
            reqHandler = new RequestHandler(userId, updateDbEnable);
            multicastRcvr = new MulticastRcvr();
            multicastRcvr.MulticaseReceived += new EventHandler<MulticastRecvdEventArgs>(RecvMulticastMsg);
        }

        private void SetupSipStack()
        {
            sipStack = new SIP_Stack();
            // Listens for UDP on all local IPv4 addresses at the port given to Setup.
            sipStack.BindInfo = new IPBindInfo[] { new IPBindInfo("", BindInfoProtocol.UDP, System.Net.IPAddress.Any, sipPort) };
            sipStack.RequestReceived += new EventHandler<SIP_RequestReceivedEventArgs>(RecvMsg);
            sipStack.Start();
        }

        private void TeardownSipStack()
        {
            if (sipStack == null) return;
            sipStack.Stop();
            sipStack.Dispose();
            sipStack = null;
        }

        /// <summary>
        /// 创建并获取SipHandler的单例对象
        /// </summary>
        public static SIPHandler GetInstance(string userId, bool updateDbEnable)
        {
            if (sipHandler == null)
            {
                sipHandler = new SIPHandler(userId, updateDbEnable);
            }
            return sipHandler;
        }

        public static SIPHandler Instance
        {
            get
            {
                return sipHandler;
            }
        }

        public void Setup(int port)
        {
            // The port is stored before the stack and receiver bind to it. The notify thread
            // starts before the port check, so if the port is taken the method throws with that
            // thread already running and no stack created; Send then keeps putting items back
            // while sipStack is null.
            sipPort = port;
            notifyProcess.Start();
            if (NetworkUtil.PortInUse(sipPort))
            {
                Exception ex = new Exception(sipPort + " in use.");
                throw ex;
            }
            SetupSipStack();
            multicastRcvr.Setup(sipPort);
            reqHandler.Setup();
        }

        /// <summary>
        /// 终止SIP服务
        /// </summary>
        public void Teardown()
        {
            // Closes the listeners first, then the sending thread, then the request handler.
            // Environment.Exit ends the whole process, so no code after this call runs.
            TeardownSipStack();
            multicastRcvr.Teardown();
            if (notifyProcess != null)
            {
                notifyProcess.Abort();
            }
            if (reqHandler != null)
            {
                reqHandler.Teardown();
            }
            Dispose();
            //优雅的退出
            Environment.Exit(0);
        }

        /// <summary>
        /// Only SUBSCRIBE is handled on the multicast path, and the sender's endpoint comes from
        /// the receiver event rather than from the request.
        /// </summary>
        void RecvMulticastMsg(object o, MulticastRecvdEventArgs e)
        {
            SIP_Request request = e.Request;
            if (request.RequestLine.Method == SIP_Methods.SUBSCRIBE)
            {
                ProcessSubscribe(e.RemoteEndPoint, request);
            }
        }

        void RecvMsg(object o, SIP_RequestReceivedEventArgs e)
        {
            SIP_Request request = e.Request;
            if (request.RequestLine.Method == SIP_Methods.SUBSCRIBE)
            {
                ProcessSubscribe(request.GetRemoteEndPoint(), request);
            }
            // A 200 OK goes out for every request method, including SUBSCRIBE after it has been
            // processed; failures while creating or sending it are ignored.
            try
            {
                SIP_Response response = sipStack.CreateResponse(SIP_ResponseCodes.x200_Ok, request);
                e.ServerTransaction.SendResponse(response);
            }
            catch { }
        }

        void ProcessSubscribe(IPEndPoint ep, SIP_Request request)
        {
            try
            {
                string mac = request.RequestLine.Uri.Value;
                string host = request.Contact.GetTopMostValue().Address.Uri.Value;
                int pos = host.IndexOf("@");
                //提取出几个关键字段
                string reqValue = "rip:" + ep.Address.ToString() + ";rport:" + ep.Port +
                                ";mac:" + mac.Substring(0, mac.IndexOf("@"))
                                + ";host:" + host.Substring(((pos >= 0) ? pos + 1 : 0)).Split(':')[0]
                                + ";event:" + request.Event.ToStringValue();
                reqHandler.HdlReq(reqValue);
            }
            catch
            {

            }
        }

        /// <summary>
        /// 发送组播加入组的通知
        /// </summary>
        public bool MulticastNotify()
        {
            // Returns false without queueing when the network is down. Otherwise it queues a
            // check-online text carrying this server's address and SIP port, in the INotify
            // position where UpgradeNotify passes its event value, with no body.
            if (!NetworkUtil.NetworkIsAvailable()) return false;
            string sourceIp = NetworkUtil.GetLocalIp();
            // BroadcastIp in SolmeRo.exe.config, when set, takes the place of the subnet broadcast.
            string destIp = ConfigurationManager.AppSettings["BroadcastIp"];
            if (string.IsNullOrEmpty(destIp)) destIp = NetworkUtil.GetCalBroadIP(sourceIp, NetworkUtil.GetSubNetMask());
            string msg = "check-online; server=\"" + sourceIp + ":" + sipPort + "\"";
            // Sent to that address on port 5060 with high priority.
            INotify notify = new INotify(Priority.HIGH, destIp, 5060, sourceIp, sipPort, msg, null);
            lock (queueLock)
            {
                priorityQueue.Push(notify);
            }
            return true;
        }


        /// <summary>
        /// 向指定用户发送升级通知
        /// </summary>
        /// <param name="msg">通知内容</param>
        public bool UpgradeNotify(string destIp, int destPort, string msg)
        {
            if (!NetworkUtil.NetworkIsAvailable()) return false;
            string eventValue = "ua-profile";
            string sourceIp = NetworkUtil.GetLocalIp();
            // The ua-profile event value goes with msg as the body, which Send encodes as ASCII
            // and labels application/url.
            INotify notify = new INotify(Priority.HIGH, destIp, destPort, sourceIp, sipPort, eventValue, msg);
            lock (queueLock)
            {
                priorityQueue.Push(notify);
            }
            return true;
        }

        public bool OnlineNotify(string destIp, int destPort)
        {
            if (!NetworkUtil.NetworkIsAvailable()) return false;
            string sourceIp = NetworkUtil.GetLocalIp();
            string msg = "check-online; server=\"" + sourceIp + ":" + sipPort + "\"";
            // LOW priority here, whereas the multicast and upgrade notices use HIGH and the reboot
            // and ACS notices use MID.
            INotify notify = new INotify(Priority.LOW, destIp, destPort, sourceIp, sipPort, msg, null);
            lock (queueLock)
            {
                priorityQueue.Push(notify);
            }
            return true;
        }

        public bool RebootNotify(string destIp, int destPort)
        {
            if (!NetworkUtil.NetworkIsAvailable()) return false;
            string sourceIp = NetworkUtil.GetLocalIp();
            string msg = "check-sync; reboot=true";
            INotify notify = new INotify(Priority.MID, destIp, destPort, sourceIp, sipPort, msg, null);
            lock (queueLock)
            {
                priorityQueue.Push(notify);
            }
            return true;
        }

        public bool AcsNotify(string destIp, int destPort, string acsUrl)
        {
            if (!NetworkUtil.NetworkIsAvailable()) return false;
            string sourceIp = NetworkUtil.GetLocalIp();
            string msg = "acs-request; server=\"" + acsUrl + "\"";
            INotify notify = new INotify(Priority.MID, destIp, destPort, sourceIp, sipPort, msg, null);
            lock (queueLock)
            {
                priorityQueue.Push(notify);
            }
            return true;
        }

        /// <summary>
        /// Polls every millisecond. One item is popped under queueLock when the network is up and
        /// fewer than MAX_CONCURRENT sends are in flight. The ThreadStart delegate is invoked
        /// directly, so Send runs on this thread and only the SIP transaction completes
        /// asynchronously.
        /// </summary>
        void SendNotify()
        {
            while (true)
            {
                if (priorityQueue.Count == 0)
                {
                    Thread.Sleep(1);
                    continue;
                }
                else
                {
                    if (NetworkUtil.NetworkIsAvailable() && inProcNum < MAX_CONCURRENT)
                    {
                        INotify notify = null;
                        lock (queueLock)
                        {
                            notify = priorityQueue.Pop();
                        }
                        if (notify != null)
                        {
                            new ThreadStart(() =>
                            {
                                Send(notify);
                            }).Invoke();
                        }
                    }
                    else
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Sends one item as a SIP NOTIFY. With no stack yet, the item goes back into the queue for
        /// a later pass. An address that does not form a sip or sips URI drops the item without
        /// touching the in-flight count.
        /// </summary>
        void Send(INotify iNotify)
        {
            if (sipStack == null)
            {
                priorityQueue.Push(iNotify);
                return;
            }
            //构造SIP地址
            SIP_t_NameAddress sourceUri = GetSipUri(iNotify.SourceIp, sipPort);
            SIP_t_NameAddress destUri = GetSipUri(iNotify.DestIp, iNotify.DestPort);
            if (sourceUri == null || destUri == null) return;

            //构造SIP请求
            SIP_Request sipReq = sipStack.CreateRequest(SIP_Methods.NOTIFY, destUri, sourceUri);
            // Event header with package FLM and the item's event value as its type.
            sipReq.Event = new SIP_t_Event("FLM") { EventType = iNotify.EventValue };
            if (iNotify.Message != null)
            {
                sipReq.Data = Encoding.ASCII.GetBytes(iNotify.Message);
                sipReq.ContentType = "application/url";
            }
            SIP_RequestSender sipReqSender = sipStack.CreateRequestSender(sipReq);
            sipReqSender.Completed += delegate(object o, EventArgs e)
            {
                // The counter is decremented atomically on the stack's completion thread.
                Interlocked.Decrement(ref inProcNum);
            };
            sipReqSender.Start();
            // Counted once the sender has started; the Completed handler above decrements it when
            // the transaction finishes.
            Interlocked.Increment(ref inProcNum);
        }

        SIP_t_NameAddress GetSipUri(String addr, int port)
        {
            SIP_t_NameAddress uri = new SIP_t_NameAddress("sip:0000@" + addr + ":" + port);  //username设置为0000占位
            if (uri.IsSipOrSipsUri) return uri;
            return null;
        }

        /// <summary>
        /// Releases only the request handler; the SIP stack and the multicast receiver are shut
        /// down by Teardown.
        /// </summary>
        public void Dispose()
        {
            if (reqHandler != null)
            {
                reqHandler.Dispose();
            }
        }
    }
}
