// Stand-in for LumiSoft.Net's SIP request: request line, header fields and body; parsed from a
// datagram by the stack or field by field (request line, then InternalParse of the rest).
using System;
using System.IO;
using System.Net;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    public class SIP_RequestLine
    {
        internal SIP_RequestLine(string method)
        {
            Method = method;
            Version = "SIP/2.0";
        }

        public string Method { get; set; }

        public AbsoluteUri Uri { get; set; }

        public string Version { get; set; }

        public override string ToString()
        {
            return Method + " " + Uri + " " + Version;
        }
    }

    public class SIP_Request : SIP_Message
    {
        private IPEndPoint _remoteEndPoint;

        public SIP_Request(string method)
        {
            if (string.IsNullOrEmpty(method))
                throw new ArgumentException("A SIP request needs a method.");
            RequestLine = new SIP_RequestLine(method.ToUpperInvariant());
        }

        public SIP_RequestLine RequestLine { get; private set; }

        /// <summary>
        /// The Event header; null when the request has none.
        /// </summary>
        public SIP_t_Event Event
        {
            get
            {
                string value = GetFirst("Event");
                return value == null ? null : new SIP_t_Event(value);
            }
            set { Set("Event", value == null ? null : value.ToStringValue()); }
        }

        /// <summary>
        /// Where the stack received the request from; null for a request it did not receive.
        /// </summary>
        public IPEndPoint GetRemoteEndPoint()
        {
            return _remoteEndPoint;
        }

        protected override string StartLine()
        {
            return RequestLine.ToString();
        }

        /// <summary>
        /// "METHOD uri SIP/2.0", then fields and body. Throws FormatException on anything else.
        /// </summary>
        internal static SIP_Request Parse(byte[] data, IPEndPoint remoteEndPoint)
        {
            MemoryStream stream = new MemoryStream(data);
            string[] line = (new StreamLineReader(stream).ReadLineString() ?? "").Split(' ');
            if (line.Length != 3 || !line[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Invalid SIP request line.");
            SIP_Request request = new SIP_Request(line[0]);
            try
            {
                request.RequestLine.Uri = AbsoluteUri.Parse(line[1]);
            }
            catch (ArgumentException ex)
            {
                throw new FormatException(ex.Message);
            }
            request.RequestLine.Version = line[2];
            request.InternalParse(stream);
            request._remoteEndPoint = remoteEndPoint;
            return request;
        }
    }
}
