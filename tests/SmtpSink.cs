using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A mail sink on 127.0.0.1 for the web app's mails: SMTP with STARTTLS (the app always asks
    /// for TLS) and any AUTH accepted; each message's DATA is kept (and written to a folder when
    /// one is given). Run alone as `Tests.exe smtp-sink PORT CERT.pfx FOLDER`.
    /// </summary>
    public class SmtpSink : IDisposable
    {
        public readonly List<string> Messages = new List<string>();
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _cert;
        private readonly string _folder;

        public SmtpSink(int port, string pfx, string folder = null)
        {
            _cert = new X509Certificate2(pfx, "");
            _folder = folder;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Waits until a message containing text arrives.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            for (DateTime until = DateTime.Now.AddSeconds(seconds); DateTime.Now < until; Thread.Sleep(200))
                lock (Messages)
                    foreach (string m in Messages)
                        if (m.Contains(text))
                            return m;
            return null;
        }

        private void Serve(TcpClient client)
        {
            try
            {
                Converse(client);
            }
            catch (Exception)
            {
                // the client gave up (e.g. it did not trust the certificate): no mail
            }
        }

        private void Converse(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                bool tls = false;
                writer.WriteLine("220 sink ESMTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "EHLO" || verb == "HELO")
                        writer.WriteLine(tls ? "250-sink\r\n250 AUTH LOGIN PLAIN" : "250-sink\r\n250-STARTTLS\r\n250 AUTH LOGIN PLAIN");
                    else if (verb == "STARTTLS")
                    {
                        writer.WriteLine("220 ready");
                        var ssl = new SslStream(stream);
                        ssl.AuthenticateAsServer(_cert);
                        stream = ssl;
                        reader = new StreamReader(stream, Encoding.ASCII);
                        writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        tls = true;
                    }
                    else if (verb == "AUTH" && line.Split(' ').Length == 2)
                    {
                        writer.WriteLine("334 VXNlcm5hbWU6");
                        reader.ReadLine();
                        writer.WriteLine("334 UGFzc3dvcmQ6");
                        reader.ReadLine();
                        writer.WriteLine("235 ok");
                    }
                    else if (verb == "AUTH")
                        writer.WriteLine("235 ok");
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        var data = new StringBuilder();
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                        string message = Decode(data.ToString());
                        lock (Messages)
                            Messages.Add(message);
                        if (_folder != null)
                            File.WriteAllText(Path.Combine(_folder, DateTime.Now.Ticks + ".eml"), message);
                        writer.WriteLine("250 kept");
                    }
                    else if (verb == "QUIT")
                    {
                        writer.WriteLine("221 bye");
                        return;
                    }
                    else
                        writer.WriteLine("250 ok");
                }
            }
        }

        /// <summary>The message with a base64 body decoded, so that it reads as sent.</summary>
        private static string Decode(string message)
        {
            int split = message.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0 || message.IndexOf("Content-Transfer-Encoding: base64", 0, split, StringComparison.OrdinalIgnoreCase) < 0)
                return message;
            string body = message.Substring(split + 4).Replace("\r", "").Replace("\n", "");
            return message.Substring(0, split + 4) + Encoding.UTF8.GetString(Convert.FromBase64String(body));
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
