using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Sylara.Web.Proxy.Http;

namespace BelsaRix.Modules.ProxyServer
{
    /// <summary>
    /// One proxied exchange as ProxyController lists it (Sessions) and caches it by host + request
    /// line: the exchange itself, its byte counts on tunnels and WebSockets, and its error. Update
    /// refreshes the shown host, request line and response size from WebSession.
    /// </summary>
    public class SessionListItem : INotifyPropertyChanged
    {
        private int _number;
        private HttpWebClient _webSession;
        private bool _isTunnelConnect;
        private Exception _exception;
        private long _receivedDataCount;
        private long _sentDataCount;
        private string _host;
        private string _httpCmd;
        private long _bodySize;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Sequence number of the exchange.</summary>
        public int Number
        {
            get { return _number; }
            set { SetField(ref _number, value); }
        }

        public HttpWebClient WebSession
        {
            get { return _webSession; }
            set { SetField(ref _webSession, value); }
        }

        /// <summary>True for a CONNECT (tunnel) exchange.</summary>
        public bool IsTunnelConnect
        {
            get { return _isTunnelConnect; }
            set { SetField(ref _isTunnelConnect, value); }
        }

        /// <summary>The error that ended the exchange, if any.</summary>
        public Exception Exception
        {
            get { return _exception; }
            set { SetField(ref _exception, value); }
        }

        /// <summary>Bytes received from the server side of a tunnel or WebSocket.</summary>
        public long ReceivedDataCount
        {
            get { return _receivedDataCount; }
            set { SetField(ref _receivedDataCount, value); }
        }

        /// <summary>Bytes sent by the client side of a tunnel or WebSocket.</summary>
        public long SentDataCount
        {
            get { return _sentDataCount; }
            set { SetField(ref _sentDataCount, value); }
        }

        public string Host
        {
            get { return _host; }
            private set { SetField(ref _host, value); }
        }

        /// <summary>The request line, e.g. "GET http://host/path HTTP/1.1".</summary>
        public string HttpCmd
        {
            get { return _httpCmd; }
            private set { SetField(ref _httpCmd, value); }
        }

        /// <summary>Length of the response body once it was read, else 0.</summary>
        public long BodySize
        {
            get { return _bodySize; }
            private set { SetField(ref _bodySize, value); }
        }

        /// <summary>Takes the current state of WebSession into the shown fields.</summary>
        public void Update()
        {
            var request = WebSession?.Request;
            var response = WebSession?.Response;
            Host = request?.Host;
            HttpCmd = request?.HttpCmd;
            byte[] body = response != null && response.IsBodyRead ? response.Body : null;
            BodySize = body != null ? body.Length : 0;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
