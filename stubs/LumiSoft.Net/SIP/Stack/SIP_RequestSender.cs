// Stand-in for LumiSoft.Net's SIP_RequestSender: sends one request as a non-INVITE client
// transaction over UDP (RFC 3261 17.1.2). The destination is the host and port of the request
// URI (5060 when it has none). The request is retransmitted after T1 = 500 ms, doubling up to
// T2 = 4 s (every T2 once a provisional response came), until a final response arrives or Timer
// F (64*T1 = 32 s) runs out. Completed is raised once: on the final response, on the timeout,
// or at once when the URI is no SIP URI, the host cannot be resolved or the send fails.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LumiSoft.Net.SIP.Stack
{
    public class SIP_RequestSender
    {
        private const int T1 = 500;
        private const int T2 = 4000;
        private const int TIMER_F = 64 * T1;

        private readonly object _lock = new object();
        private readonly SIP_Stack _stack;
        private readonly SIP_Request _request;
        private string _branch = null;
        private IPEndPoint _destination = null;
        private byte[] _data = null;
        private Timer _timer = null;
        private int _interval = T1;
        private DateTime _startTime;
        private bool _provisional = false;
        private bool _started = false;
        private bool _completed = false;

        internal SIP_RequestSender(SIP_Stack stack, SIP_Request request)
        {
            _stack = stack;
            _request = request;
        }

        public event EventHandler Completed = null;

        public void Start()
        {
            lock (_lock)
            {
                if (_started)
                    throw new InvalidOperationException("The request sender has been started already.");
                _started = true;
                SIP_Uri uri = _request.RequestLine.Uri as SIP_Uri;
                IPAddress address = null;
                try
                {
                    if (uri != null && uri.IsValid && !IPAddress.TryParse(uri.Host, out address))
                        address = Array.Find(Dns.GetHostAddresses(uri.Host), a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (address == null)
                        throw new InvalidOperationException("No destination for " + _request.RequestLine.Uri + ".");
                    _destination = new IPEndPoint(address, uri.Port > 0 ? uri.Port : 5060);
                    _branch = "z9hG4bK" + SIP_Stack.NewToken(16);
                    _request.AddFirst("Via", "SIP/2.0/UDP " + _stack.GetSentBy(_destination) + ";rport;branch=" + _branch);
                    _data = _request.ToByteData();
                    _stack.AddClientTransaction(_branch, this);
                    _startTime = DateTime.UtcNow;
                    _timer = new Timer(OnTimer, null, T1, Timeout.Infinite);
                    _stack.Send(_data, _destination);
                }
                catch (Exception)
                {
                    ThreadPool.QueueUserWorkItem(_ => Complete());
                }
            }
        }

        internal void OnResponse(SIP_Response response)
        {
            if (response.StatusCode >= 200)
            {
                Complete();
                return;
            }
            lock (_lock)
            {
                _provisional = true;
            }
        }

        private void OnTimer(object state)
        {
            lock (_lock)
            {
                if (_completed)
                    return;
                int elapsed = (int)(DateTime.UtcNow - _startTime).TotalMilliseconds;
                if (elapsed < TIMER_F)
                {
                    try
                    {
                        _stack.Send(_data, _destination);
                    }
                    catch (Exception)
                    {
                        // the stack stopped: the transaction ends at Timer F
                    }
                    _interval = _provisional ? T2 : Math.Min(_interval * 2, T2);
                    _timer.Change(Math.Min(_interval, TIMER_F - elapsed), Timeout.Infinite);
                    return;
                }
            }
            Complete();
        }

        private void Complete()
        {
            lock (_lock)
            {
                if (_completed)
                    return;
                _completed = true;
                if (_timer != null)
                    _timer.Dispose();
                if (_branch != null)
                    _stack.RemoveClientTransaction(_branch);
            }
            EventHandler handler = Completed;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
