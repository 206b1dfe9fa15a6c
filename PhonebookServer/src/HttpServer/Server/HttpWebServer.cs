using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using PhonebookServer.DataAPI;
using PhonebookServer.Utils;

namespace PhonebookServer.HttpServer.Server
{
    /// <summary>
    /// The HTTP directory the IP phones read (GET, XML answers, see XmlUtils):
    ///   /                      menu of the top-level directories
    ///   /directory?id=N        a directory: its menu when it has subdirectories, else its contacts
    ///   /contacts?id=N         the contacts of a directory
    ///   /search?q=text         contacts holding the text;  /search?number=N  the contact with
    ///                          that number (incoming-call look-up)
    /// each with &amp;page=P for further pages. With RequireAuthentication a request needs Basic
    /// credentials (401 otherwise); a phone logged in with a phonebook account sees that account's
    /// directories, otherwise every directory is served.
    /// </summary>
    public class HttpWebServer
    {
        private readonly object _lock = new object();

        private HttpListener _listener = null;

        private PhonebookHandler _handler = new PhonebookHandler();

        /// <summary>
        /// The address listened on (a specific one also answers on 127.0.0.1); empty, "*" or
        /// "0.0.0.0" for every address.
        /// </summary>
        public string IpAddress { get; private set; }

        public int Port { get; set; }

        public bool RequireAuthentication { get; set; }

        public IAuthenticator Authenticator { get; private set; }

        public HttpWebServer(string ipAddress)
        {
            IpAddress = ipAddress == null ? string.Empty : ipAddress.Trim();
            Authenticator = new BasicAuthenticator();
        }

        public bool IsRunning
        {
            get
            {
                lock (_lock)
                {
                    return _listener != null && _listener.IsListening;
                }
            }
        }

        /// <summary>
        /// The address phones are given: http://&lt;ip&gt;:&lt;port&gt;/.
        /// </summary>
        public Uri ServerUri
        {
            get
            {
                string host = IpAddress;
                if (AnyAddress(host))
                {
                    List<string> ips = NetworkUtil.GetAllIP();
                    host = ips.Count > 0 ? ips[0] : "127.0.0.1";
                }
                return new Uri("http://" + host + ":" + Port + "/");
            }
        }

        /// <summary>
        /// Starts listening on Port; throws when the port cannot be listened on.
        /// </summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_listener != null && _listener.IsListening)
                    return;
                HttpListener listener = new HttpListener();
                listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
                if (AnyAddress(IpAddress))
                {
                    listener.Prefixes.Add("http://*:" + Port + "/");
                }
                else
                {
                    listener.Prefixes.Add("http://" + IpAddress + ":" + Port + "/");
                    IPAddress ip;
                    if (IPAddress.TryParse(IpAddress, out ip) && !IPAddress.IsLoopback(ip))
                        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                }
                listener.Start();
                _listener = listener;
                Thread thread = new Thread(() => Listen(listener));
                thread.IsBackground = true;
                thread.Name = "HttpWebServer";
                thread.Start();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                if (_listener == null)
                    return;
                try
                {
                    _listener.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                _listener = null;
            }
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // closed by Stop
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Process(context));
            }
        }

        private void Process(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                Handle(context.Request, response);
            }
            catch (ObjectDisposedException)
            {
                // already answered by the listener itself (e.g. 411 for a body without length)
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PhonebookServer: HTTP " + context.Request.RawUrl + ": " + ex.Message);
                try
                {
                    WriteText(response, 500, "Internal Server Error");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "GET" && request.HttpMethod != "HEAD")
            {
                response.AddHeader("Allow", "GET, HEAD");
                WriteText(response, 405, "Method Not Allowed");
                return;
            }

            string user = Authenticator.Authenticate(request.Headers["Authorization"]);
            if (RequireAuthentication && user == null)
            {
                response.AddHeader("WWW-Authenticate", "Basic realm=\"" + BasicAuthenticator.REALM + "\"");
                WriteText(response, 401, "Unauthorized");
                return;
            }

            string baseUrl = request.Url.GetLeftPart(UriPartial.Authority);
            string path = request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            int page = 0;
            int.TryParse(request.QueryString["page"], out page);
            if (page < 0)
                page = 0;

            // Only the answers built from the directory tree load it (a query per directory).
            XmlDocument doc = null;
            switch (path)
            {
                case "":
                    SylaraIPPhoneDirectory root = new SylaraIPPhoneDirectory();
                    root.SubDirectorys = GetDirectoryTree(user);
                    doc = XmlUtils.CreateMenu(baseUrl, root, page);
                    break;
                case "/directory":
                case "/contacts":
                    int id = 0;
                    int.TryParse(request.QueryString["id"], out id);
                    SylaraIPPhoneDirectory dir = id > 0 ? _handler.FindDirectoryById(id, GetDirectoryTree(user)) : null;
                    if (dir == null)
                        break;
                    if (path == "/directory" && dir.SubDirectorys != null && dir.SubDirectorys.Count > 0)
                        doc = XmlUtils.CreateMenu(baseUrl, dir, page);
                    else
                        doc = XmlUtils.CreateContacts(baseUrl + "/contacts?id=" + dir.Id, dir.Prompt,
                            dir.DirectoryEntries == null ? new List<DirectoryEntry>() : dir.DirectoryEntries.ToList(), page);
                    break;
                case "/search":
                    ContactsQuery query = ContactsQuery.Parse(request.QueryString);
                    if (query == null)
                    {
                        WriteText(response, 400, "Bad Request: q or number is needed");
                        return;
                    }
                    doc = XmlUtils.CreateContacts(baseUrl + "/search?" + (query.ExactSearch ? "number=" : "q=")
                        + Uri.EscapeDataString(query.Condition), query.Condition,
                        Search(query, GetDirectoryTree(user)), page);
                    break;
            }
            if (doc == null)
            {
                WriteText(response, 404, "Not Found");
                return;
            }
            WriteXml(response, doc, request.HttpMethod == "HEAD");
        }

        /// <summary>
        /// The directories (with contacts) the user may read, as a tree: a phonebook account's
        /// own, or every directory for anyone else.
        /// </summary>
        private SylaraIPPhoneDirectoryList GetDirectoryTree(string user)
        {
            Account account = user == null ? null : new AccountModel().GetAccountByName(user);
            SylaraIPPhoneDirectoryList tree = account != null
                ? _handler.SortOut(_handler.GetUserDirectorys(account.Id))
                : _handler.GetDirectorys();
            return tree ?? new SylaraIPPhoneDirectoryList();
        }

        /// <summary>
        /// The matching contacts that lie in the tree's directories.
        /// </summary>
        private List<DirectoryEntry> Search(ContactsQuery query, SylaraIPPhoneDirectoryList tree)
        {
            List<int> ids = new List<int>();
            foreach (SylaraIPPhoneDirectory dir in tree)
                _handler.GetDirectoryId(ids, dir);
            HashSet<int> dirIds = new HashSet<int>(ids);
            List<DirectoryEntry> found = _handler.SearchContacts(query) ?? new List<DirectoryEntry>();
            return found.Where(x => dirIds.Contains(x.Did)).ToList();
        }

        private static bool AnyAddress(string ip)
        {
            return string.IsNullOrEmpty(ip) || ip == "*" || ip == "+" || ip == "0.0.0.0";
        }

        private static void WriteXml(HttpListenerResponse response, XmlDocument doc, bool headOnly)
        {
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = new UTF8Encoding(false);
                settings.Indent = true;
                using (XmlWriter writer = XmlWriter.Create(ms, settings))
                {
                    doc.Save(writer);
                }
                body = ms.ToArray();
            }
            response.StatusCode = 200;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = body.Length;
            if (!headOnly)
                response.OutputStream.Write(body, 0, body.Length);
        }

        private static void WriteText(HttpListenerResponse response, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text + "\n");
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
