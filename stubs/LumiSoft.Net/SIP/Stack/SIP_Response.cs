// Stand-in for LumiSoft.Net's SIP response: status line, header fields and body.
using System;
using System.IO;

namespace LumiSoft.Net.SIP.Stack
{
    public class SIP_Response : SIP_Message
    {
        internal SIP_Response(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; private set; }

        public string ReasonPhrase { get; private set; }

        protected override string StartLine()
        {
            return "SIP/2.0 " + StatusCode + " " + ReasonPhrase;
        }

        /// <summary>
        /// "SIP/2.0 code reason", then fields and body. Throws FormatException on anything else.
        /// </summary>
        internal static SIP_Response Parse(byte[] data)
        {
            MemoryStream stream = new MemoryStream(data);
            string[] line = (new StreamLineReader(stream).ReadLineString() ?? "").Split(new char[] { ' ' }, 3);
            int code;
            if (line.Length < 2 || !line[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase)
                || !int.TryParse(line[1], out code) || code < 100 || code > 699)
                throw new FormatException("Invalid SIP status line.");
            SIP_Response response = new SIP_Response(code, line.Length > 2 ? line[2] : "");
            response.InternalParse(stream);
            return response;
        }
    }
}
