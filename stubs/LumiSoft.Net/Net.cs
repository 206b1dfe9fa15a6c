// Stand-in for LumiSoft.Net's general types that SolmeRo uses with its SIP stack: the bind
// information of a listening socket, a line reader that leaves the stream just after the line it
// read, and absolute URIs (sip/sips URIs are parsed into host and port).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace LumiSoft.Net
{
    public enum BindInfoProtocol
    {
        TCP,
        UDP
    }

    public class IPBindInfo
    {
        /// <summary>hostName is the name the stack would announce for this binding; nothing here reads it, so it is not kept.</summary>
        public IPBindInfo(string hostName, BindInfoProtocol protocol, IPAddress ip, int port)
        {
            Protocol = protocol;
            IP = ip;
            Port = port;
        }

        public BindInfoProtocol Protocol { get; private set; }

        public IPAddress IP { get; private set; }

        public int Port { get; private set; }
    }

    /// <summary>
    /// Reads lines byte by byte (LF or CRLF ends a line), so the stream is left right after the
    /// line read and the rest of it (headers, body) can be read from there.
    /// </summary>
    public class StreamLineReader
    {
        private readonly Stream _stream;

        public StreamLineReader(Stream stream)
        {
            _stream = stream;
            Encoding = "utf-8";
        }

        /// <summary>
        /// Name of the encoding lines are decoded with.
        /// </summary>
        public string Encoding { get; set; }

        /// <summary>
        /// The next line without its line break; null at the end of the stream.
        /// </summary>
        public string ReadLineString()
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = _stream.ReadByte()) >= 0 && b != '\n')
            {
                line.Add((byte)b);
            }
            if (b < 0 && line.Count == 0)
                return null;
            if (line.Count > 0 && line[line.Count - 1] == '\r')
                line.RemoveAt(line.Count - 1);
            return System.Text.Encoding.GetEncoding(Encoding).GetString(line.ToArray());
        }
    }

    /// <summary>
    /// An absolute URI: scheme ":" value. Value is the part after the scheme, e.g.
    /// "001122aabbcc@192.168.1.10:5060" for "sip:001122aabbcc@192.168.1.10:5060".
    /// </summary>
    public class AbsoluteUri
    {
        protected AbsoluteUri(string scheme, string value)
        {
            Scheme = scheme;
            Value = value;
        }

        public string Scheme { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Parses "scheme:value"; sip and sips URIs give a SIP_Uri. Throws ArgumentException when
        /// there is no scheme.
        /// </summary>
        public static AbsoluteUri Parse(string value)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            value = value.Trim();
            int colon = value.IndexOf(':');
            if (colon <= 0)
                throw new ArgumentException("Invalid absolute URI '" + value + "': no scheme.");
            string scheme = value.Substring(0, colon).ToLowerInvariant();
            string rest = value.Substring(colon + 1);
            if (scheme == "sip" || scheme == "sips")
                return new SIP_Uri(scheme, rest);
            return new AbsoluteUri(scheme, rest);
        }

        public override string ToString()
        {
            return Scheme + ":" + Value;
        }
    }

    /// <summary>
    /// sip:[user@]host[:port][;params][?headers]. Host is empty when the URI has none.
    /// </summary>
    internal class SIP_Uri : AbsoluteUri
    {
        internal SIP_Uri(string scheme, string value) : base(scheme, value)
        {
            string s = value;
            int cut = s.IndexOfAny(new char[] { ';', '?' });
            if (cut >= 0)
                s = s.Substring(0, cut);
            int at = s.LastIndexOf('@');
            if (at >= 0)
                s = s.Substring(at + 1);
            Port = -1;
            if (s.StartsWith("["))
            {
                int end = s.IndexOf(']');
                Host = end > 0 ? s.Substring(1, end - 1) : "";
                s = end > 0 ? s.Substring(end + 1) : "";
                if (s.StartsWith(":"))
                    Port = ParsePort(s.Substring(1));
            }
            else
            {
                int p = s.IndexOf(':');
                Host = p >= 0 ? s.Substring(0, p) : s;
                if (p >= 0)
                    Port = ParsePort(s.Substring(p + 1));
            }
        }

        public string Host { get; private set; }

        /// <summary>
        /// -1 when the URI gives no port, 0 when the port is not a number from 1 to 65535.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// A host and, if given, a valid port.
        /// </summary>
        public bool IsValid
        {
            get { return Host.Length > 0 && Port != 0; }
        }

        private static int ParsePort(string s)
        {
            int port;
            return int.TryParse(s, out port) && port > 0 && port <= 65535 ? port : 0;
        }
    }
}
