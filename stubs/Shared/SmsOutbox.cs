// Shared by the SMS stand-ins aliyun-net-sdk-core and qcloudsms_csharp (each csproj links this
// file, so each assembly has its own copy and its own lock). Nothing is sent: a stand-in appends
// each accepted message, already written as one JSON line, to its outbox file under
// $SMS_STANDIN_ROOT (default <temp>/sms-standin), where tests and people can read what was sent.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace SmsStandIn
{
    /// <summary>Appends lines to an outbox file; safe across threads and processes.</summary>
    internal static class Outbox
    {
        private static readonly object FileLock = new object();

        public static void Append(string fileName, string line)
        {
            string root = Environment.GetEnvironmentVariable("SMS_STANDIN_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "sms-standin");
            byte[] bytes = new UTF8Encoding(false).GetBytes(line);
            lock (FileLock)
            {
                Directory.CreateDirectory(root);
                string path = Path.Combine(root, fileName);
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
    }
}
