// Stand-in for Sylara.Web.Proxy's HTTP session model: one request and its response as they pass
// through the proxy. Bodies are held in memory (read in full by the proxy); Body shows them once
// the event handler has asked for them (GetRequestBody/GetResponseBody), and they are dropped
// after the exchange unless KeepBody was set.
using System;
using System.Collections.Generic;

namespace Sylara.Web.Proxy.Http
{
    public abstract class RequestResponseBase
    {
        internal readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

        /// <summary>The body bytes as received (chunked encoding removed).</summary>
        internal byte[] RawBody;

        internal string HttpVersion = "HTTP/1.1";

        /// <summary>True when the message carries a non-empty body.</summary>
        public bool HasBody
        {
            get { return RawBody != null && RawBody.Length > 0; }
        }

        /// <summary>Keep the body after the exchange (otherwise it is released when done).</summary>
        public bool KeepBody { get; set; }

        /// <summary>True once the body was read for an event handler.</summary>
        public bool IsBodyRead { get; internal set; }

        /// <summary>The body, once read (null before, or after release).</summary>
        public byte[] Body
        {
            get { return IsBodyRead ? RawBody : null; }
        }

        internal string GetHeader(string name)
        {
            foreach (var h in Headers)
            {
                if (string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase))
                    return h.Value;
            }
            return null;
        }

        internal void SetHeader(string name, string value)
        {
            RemoveHeader(name);
            Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        internal void RemoveHeader(string name)
        {
            Headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        internal bool HasToken(string header, string token)
        {
            string value = GetHeader(header);
            if (value == null)
                return false;
            foreach (string part in value.Split(','))
            {
                if (string.Equals(part.Trim(), token, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        internal void ReleaseBody()
        {
            if (!KeepBody)
            {
                RawBody = null;
                IsBodyRead = false;
            }
        }
    }

    public class Request : RequestResponseBase
    {
        internal string Method;

        /// <summary>Request target as sent: absolute ("http://host/path") or origin form ("/path").</summary>
        internal string Url;

        /// <summary>The request line, e.g. "GET http://192.0.2.1/index.htm HTTP/1.1".</summary>
        public string HttpCmd { get; internal set; }

        /// <summary>The Host header, or the host of an absolute request target.</summary>
        public string Host
        {
            get
            {
                string host = GetHeader("Host");
                if (!string.IsNullOrEmpty(host))
                    return host;
                Uri uri;
                if (Url != null && Uri.TryCreate(Url, UriKind.Absolute, out uri))
                    return uri.Authority;
                return null;
            }
        }

        /// <summary>True for a WebSocket upgrade request (Upgrade: websocket).</summary>
        public bool UpgradeToWebSocket
        {
            get { return HasToken("Upgrade", "websocket") && HasToken("Connection", "Upgrade"); }
        }
    }

    public class Response : RequestResponseBase
    {
        internal int StatusCode;

        internal string StatusDescription;

        /// <summary>
        /// Set by the application when this response may answer later identical requests: a request
        /// whose handler puts a cached response in place is answered from it, not with a 502.
        /// </summary>
        public bool IsBodyCached { get; set; }
    }

    /// <summary>The request and (once known) the response of one proxied exchange.</summary>
    public class HttpWebClient
    {
        internal HttpWebClient(Request request)
        {
            Request = request;
            Response = new Response();
        }

        public Request Request { get; private set; }

        /// <summary>
        /// Empty (StatusCode 0) until the response is known; a BeforeRequest handler may put a
        /// cached response (IsBodyCached) here to answer with.
        /// </summary>
        public Response Response { get; set; }
    }
}
