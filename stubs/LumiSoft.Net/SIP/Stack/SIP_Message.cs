// Stand-in for what LumiSoft.Net's SIP requests and responses share: the header fields (kept in
// message order, names compared without case, compact forms expanded, comma-separated Via and
// Contact values split into one field each), the body (Data) with its Content-Type, parsing of
// the header section and body from a stream, and formatting to bytes with Content-Length.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LumiSoft.Net.SIP.Message;

namespace LumiSoft.Net.SIP.Stack
{
    public abstract class SIP_Message
    {
        private static readonly Dictionary<string, string> CompactForms = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "v", "Via" }, { "f", "From" }, { "t", "To" }, { "i", "Call-ID" }, { "m", "Contact" },
            { "l", "Content-Length" }, { "c", "Content-Type" }, { "o", "Event" }, { "e", "Content-Encoding" },
            { "k", "Supported" }, { "s", "Subject" }, { "u", "Allow-Events" }
        };

        private static readonly HashSet<string> MultiValue = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Via", "Contact", "Route", "Record-Route"
        };

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// The body; null when there is none.
        /// </summary>
        public byte[] Data { get; set; }

        public string ContentType
        {
            get { return GetFirst("Content-Type"); }
            set { Set("Content-Type", value); }
        }

        public SIP_MVGroupHFCollection<SIP_t_ContactParam> Contact
        {
            get { return new SIP_MVGroupHFCollection<SIP_t_ContactParam>(GetAll("Contact").ConvertAll(v => new SIP_t_ContactParam(v))); }
        }

        internal string GetFirst(string name)
        {
            foreach (KeyValuePair<string, string> h in _headers)
            {
                if (h.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return h.Value;
            }
            return null;
        }

        internal List<string> GetAll(string name)
        {
            List<string> values = new List<string>();
            foreach (KeyValuePair<string, string> h in _headers)
            {
                if (h.Key.Equals(name, StringComparison.OrdinalIgnoreCase))
                    values.Add(h.Value);
            }
            return values;
        }

        /// <summary>
        /// Replaces every field of that name by one with the value (null removes them); a new
        /// field goes where the first old one was, or at the end.
        /// </summary>
        internal void Set(string name, string value)
        {
            int at = _headers.FindIndex(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            _headers.RemoveAll(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (value != null)
                _headers.Insert(at >= 0 ? at : _headers.Count, new KeyValuePair<string, string>(name, value));
        }

        internal void Add(string name, string value)
        {
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        internal void AddFirst(string name, string value)
        {
            _headers.Insert(0, new KeyValuePair<string, string>(name, value));
        }

        /// <summary>
        /// Reads the header section (folded lines joined) up to the empty line, then the body:
        /// Content-Length bytes, or the rest of the stream when there is no Content-Length (a
        /// datagram holds one message).
        /// </summary>
        public void InternalParse(Stream stream)
        {
            StreamLineReader reader = new StreamLineReader(stream);
            List<string> lines = new List<string>();
            string line;
            while ((line = reader.ReadLineString()) != null && line.Length > 0)
            {
                if ((line[0] == ' ' || line[0] == '\t') && lines.Count > 0)
                    lines[lines.Count - 1] += " " + line.Trim();
                else
                    lines.Add(line);
            }
            foreach (string l in lines)
            {
                int colon = l.IndexOf(':');
                if (colon <= 0)
                    throw new FormatException("Invalid SIP header line: " + l);
                string name = l.Substring(0, colon).Trim();
                string expanded;
                if (CompactForms.TryGetValue(name, out expanded))
                    name = expanded;
                string value = l.Substring(colon + 1).Trim();
                if (MultiValue.Contains(name))
                {
                    foreach (string v in SplitValues(value))
                        Add(name, v);
                }
                else
                {
                    Add(name, value);
                }
            }
            MemoryStream body = new MemoryStream();
            int length;
            string contentLength = GetFirst("Content-Length");
            if (contentLength != null && int.TryParse(contentLength, out length))
            {
                byte[] buffer = new byte[length];
                int read = 0, n;
                while (read < length && (n = stream.Read(buffer, read, length - read)) > 0)
                    read += n;
                if (read < length)
                    throw new FormatException("SIP body shorter than its Content-Length.");
                body.Write(buffer, 0, length);
            }
            else
            {
                stream.CopyTo(body);
            }
            Data = body.Length > 0 ? body.ToArray() : null;
        }

        /// <summary>
        /// The message as sent: start line, fields, Content-Length of Data, empty line, body.
        /// </summary>
        public byte[] ToByteData()
        {
            StringBuilder text = new StringBuilder();
            text.Append(StartLine()).Append("\r\n");
            foreach (KeyValuePair<string, string> h in _headers)
            {
                if (!h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    text.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            }
            int length = Data == null ? 0 : Data.Length;
            text.Append("Content-Length: ").Append(length).Append("\r\n\r\n");
            byte[] head = Encoding.UTF8.GetBytes(text.ToString());
            byte[] all = new byte[head.Length + length];
            Buffer.BlockCopy(head, 0, all, 0, head.Length);
            if (length > 0)
                Buffer.BlockCopy(Data, 0, all, head.Length, length);
            return all;
        }

        protected abstract string StartLine();

        /// <summary>
        /// Splits "a, b" at commas outside quotes and angle brackets.
        /// </summary>
        private static List<string> SplitValues(string value)
        {
            List<string> values = new List<string>();
            bool quoted = false;
            int angle = 0, start = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"' && (i == 0 || value[i - 1] != '\\'))
                    quoted = !quoted;
                else if (!quoted && c == '<')
                    angle++;
                else if (!quoted && c == '>' && angle > 0)
                    angle--;
                else if (!quoted && angle == 0 && c == ',')
                {
                    values.Add(value.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            values.Add(value.Substring(start).Trim());
            return values;
        }
    }
}
