// Part of the Sylara.Web.Proxy stand-in: reading HTTP/1.x requests from a stream and writing
// responses to it. Request bodies are read in full (Content-Length or chunked; neither: no body)
// and responses written with a Content-Length.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sylara.Web.Proxy.Http
{
    internal static class HttpIo
    {
        private const int MAX_LINE = 16 * 1024;
        private const int MAX_HEADERS = 200;
        private const int MAX_BODY = 64 * 1024 * 1024;

        /// <summary>Reads one request; null when the stream ends before its first byte.</summary>
        public static Request ReadRequest(Stream stream)
        {
            string line = ReadLine(stream);
            // Blank lines between requests are tolerated.
            while (line != null && line.Length == 0)
                line = ReadLine(stream);
            if (line == null)
                return null;
            string[] parts = line.Split(' ');
            if (parts.Length != 3 || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
                throw new InvalidDataException("Bad request line: " + line);
            var request = new Request();
            request.HttpCmd = line;
            request.Method = parts[0];
            request.Url = parts[1];
            request.HttpVersion = parts[2];
            ReadHeaders(stream, request);
            request.RawBody = ReadBody(stream, request);
            return request;
        }

        public static void WriteResponse(Stream stream, Response response)
        {
            var sb = new StringBuilder();
            sb.Append(response.HttpVersion ?? "HTTP/1.1").Append(' ').Append(response.StatusCode.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(response.StatusDescription ?? "").Append("\r\n");
            AppendHeaders(sb, response);
            WriteHead(stream, sb, response.RawBody, response.StatusCode == 101 || response.StatusCode == 204 || response.StatusCode == 304);
        }

        /// <summary>A response made by the proxy itself (an error page).</summary>
        public static Response MakeResponse(int status, string description, string text)
        {
            var response = new Response();
            response.StatusCode = status;
            response.StatusDescription = description;
            response.RawBody = Encoding.UTF8.GetBytes(text ?? description);
            response.SetHeader("Content-Type", "text/plain; charset=utf-8");
            response.SetHeader("Connection", "close");
            return response;
        }

        private static void AppendHeaders(StringBuilder sb, RequestResponseBase message)
        {
            foreach (var h in message.Headers)
            {
                // Framing is rewritten: the body is always sent with Content-Length.
                if (string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(h.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                    continue;
                sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
            }
        }

        private static void WriteHead(Stream stream, StringBuilder sb, byte[] body, bool noLength)
        {
            int length = body != null ? body.Length : 0;
            if (!noLength)
                sb.Append("Content-Length: ").Append(length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            sb.Append("\r\n");
            byte[] head = Encoding.GetEncoding("ISO-8859-1").GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            if (length > 0)
                stream.Write(body, 0, length);
            stream.Flush();
        }

        private static void ReadHeaders(Stream stream, RequestResponseBase message)
        {
            for (int count = 0; ; count++)
            {
                string line = ReadLine(stream);
                if (line == null)
                    throw new EndOfStreamException("Connection closed inside the headers");
                if (line.Length == 0)
                    return;
                if (count >= MAX_HEADERS)
                    throw new InvalidDataException("Too many headers");
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new InvalidDataException("Bad header line: " + line);
                message.Headers.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                    line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
        }

        private static byte[] ReadBody(Stream stream, RequestResponseBase message)
        {
            if (message.HasToken("Transfer-Encoding", "chunked"))
                return ReadChunked(stream);
            string lengthText = message.GetHeader("Content-Length");
            if (lengthText != null)
            {
                long length;
                if (!long.TryParse(lengthText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length) || length > MAX_BODY)
                    throw new InvalidDataException("Bad Content-Length: " + lengthText);
                return ReadExactly(stream, (int)length);
            }
            return null;
        }

        private static byte[] ReadChunked(Stream stream)
        {
            var ms = new MemoryStream();
            while (true)
            {
                string line = ReadLine(stream);
                if (line == null)
                    throw new EndOfStreamException("Connection closed inside a chunked body");
                int semi = line.IndexOf(';');
                string sizeText = (semi >= 0 ? line.Substring(0, semi) : line).Trim();
                int size;
                if (!int.TryParse(sizeText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out size) || size < 0)
                    throw new InvalidDataException("Bad chunk size: " + line);
                if (size == 0)
                {
                    // Trailer lines up to the blank line.
                    string trailer;
                    while (!string.IsNullOrEmpty(trailer = ReadLine(stream)))
                    {
                    }
                    return ms.ToArray();
                }
                if (ms.Length + size > MAX_BODY)
                    throw new InvalidDataException("Body too large");
                byte[] chunk = ReadExactly(stream, size);
                ms.Write(chunk, 0, chunk.Length);
                ReadLine(stream);
            }
        }

        private static byte[] ReadExactly(Stream stream, int length)
        {
            var buffer = new byte[length];
            int read = 0;
            while (read < length)
            {
                int n = stream.Read(buffer, read, length - read);
                if (n <= 0)
                    throw new EndOfStreamException("Connection closed inside a body");
                read += n;
            }
            return buffer;
        }

        /// <summary>One CRLF- (or LF-) terminated line in ISO-8859-1; null at the end of the stream.</summary>
        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                    return sb.Length > 0 ? sb.ToString() : null;
                if (b == '\n')
                {
                    if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
                        sb.Length--;
                    return sb.ToString();
                }
                if (sb.Length >= MAX_LINE)
                    throw new InvalidDataException("Line too long");
                sb.Append((char)b);
            }
        }
    }
}
