// Stand-in for the Alibaba Cloud SDK's HTTP layer. Nothing leaves the machine: the request that
// would go to the product's endpoint (its URL and form parameters) is written as one JSON line to
// the stand-in's outbox file, $SMS_STANDIN_ROOT/aliyun.log (default <temp>/sms-standin/aliyun.log;
// appended by ../../Shared/SmsOutbox.cs), where tests and people can read what was sent.
using System.Collections.Generic;
using System.Text;

namespace Aliyun.Acs.Core.Http
{
    /// <summary>Writes an outbox entry as one JSON object (the line ../Shared/SmsOutbox.cs appends).</summary>
    internal static class OutboxJson
    {
        public static string ToJson(IEnumerable<KeyValuePair<string, object>> fields)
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
