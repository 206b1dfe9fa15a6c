// Stand-in for the Alibaba Cloud SDK's HTTP layer. Nothing leaves the machine: the request that
// would go to the product's endpoint is written as one JSON line to the stand-in's outbox file,
// $SMS_STANDIN_ROOT/aliyun.log (default <temp>/sms-standin/aliyun.log), where tests and people can
// read what was sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Aliyun.Acs.Core.Http
{
    /// <summary>An API call as it would be sent: endpoint, action and its parameters.</summary>
    public class HttpRequest
    {
        internal HttpRequest(string url, IDictionary<string, string> parameters)
        {
            Url = url;
            Parameters = new Dictionary<string, string>(parameters);
        }

        /// <summary>e.g. "https://dysmsapi.aliyuncs.com/".</summary>
        public string Url { get; private set; }

        /// <summary>Form parameters (Action, Version, RegionId, AccessKeyId and the request's own).</summary>
        public IDictionary<string, string> Parameters { get; private set; }
    }

    /// <summary>Appends JSON lines to the outbox file; safe across threads and processes.</summary>
    internal static class Outbox
    {
        private static readonly object FileLock = new object();

        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SMS_STANDIN_ROOT");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "sms-standin") : root;
            }
        }

        public static void Append(string fileName, IEnumerable<KeyValuePair<string, object>> fields)
        {
            string line = ToJson(fields) + "\n";
            byte[] bytes = new UTF8Encoding(false).GetBytes(line);
            lock (FileLock)
            {
                Directory.CreateDirectory(Root);
                string path = Path.Combine(Root, fileName);
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // Append mode writes each line at the end even when another process appends too.
                        using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        {
                            fs.Write(bytes, 0, bytes.Length);
                        }
                        return;
                    }
                    catch (IOException)
                    {
                        if (attempt >= 50)
                            throw;
                        Thread.Sleep(20);
                    }
                }
            }
        }

        private static string ToJson(IEnumerable<KeyValuePair<string, object>> fields)
        {
            var sb = new StringBuilder("{");
            bool first = true;
            foreach (var kv in fields)
            {
                if (!first)
                    sb.Append(',');
                first = false;
                sb.Append(Quote(kv.Key)).Append(':');
                var map = kv.Value as IEnumerable<KeyValuePair<string, string>>;
                if (map != null)
                {
                    var inner = new List<KeyValuePair<string, object>>();
                    foreach (var p in map)
                    {
                        inner.Add(new KeyValuePair<string, object>(p.Key, p.Value));
                    }
                    sb.Append(ToJson(inner));
                }
                else
                {
                    sb.Append(kv.Value == null ? "null" : Quote(kv.Value.ToString()));
                }
            }
            return sb.Append('}').ToString();
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
