using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Web
{
    /// <summary>
    /// The web app started as the README starts it (BelsaRix/host/start: nginx in front of
    /// fastcgi-mono-server4) on its own ports, with the administrator created from the sign-in page.
    /// </summary>
    public class WebApp : IDisposable
    {
        public const string Admin = "admin", AdminPassword = "secret1", AdminEmail = "admin@example.com";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../BelsaRix"));
        public readonly string Url = "http://127.0.0.1:18080";
        private readonly string _run = Path.Combine(Path.GetTempPath(), "renvira-test-web-" + Guid.NewGuid().ToString("N"));

        private readonly string _systemConfig = File.ReadAllText(Path.Combine(Root, "SystemConfig.xml"));
        /// <summary>The web app's mails (Web.config sends to 127.0.0.1:2525).</summary>
        public readonly SmtpSink Mail = new SmtpSink(2525, Environment.GetEnvironmentVariable("SMTP_SINK_CERT"));

        public WebApp()
        {
            // The phonebook component's database belongs to this run's accounts.
            File.Delete(Path.Combine(Root, "ExtKits", "PhonebookServer", "phonebook.db"));
            Host("start");
            DateTime until = DateTime.Now.AddSeconds(90);
            while (true)
            {
                try
                {
                    using (var client = new HttpClient())
                        if (client.GetAsync(Url + "/en-US/Account/Login").Result.StatusCode == HttpStatusCode.OK)
                            break;
                }
                catch (AggregateException) { }
                if (DateTime.Now > until)
                    throw new TimeoutException("the web app did not start: " + File.ReadAllText(Path.Combine(_run, "fastcgi.log")));
                System.Threading.Thread.Sleep(500);
            }
            Assert.Equal(200, (int)NewClient().Post("/en-US/Account/RegisterAdministrator", "UserName", Admin, "PassWord", AdminPassword, "Email", AdminEmail)["StatusCode"]);
        }

        private void Host(string command)
        {
            var start = new ProcessStartInfo(Path.Combine(Root, "host", command)) { UseShellExecute = false };
            start.EnvironmentVariables["RENVIRA_RUN"] = _run;
            start.EnvironmentVariables["WEB_PORT"] = "18080";
            start.EnvironmentVariables["FASTCGI_PORT"] = "19000";
            using (Process p = Process.Start(start))
                p.WaitForExit();
        }

        public Client NewClient() { return new Client(Url); }

        /// <summary>A browser session: keeps its cookie and sends requests as the pages' script does.</summary>
        public Client SignIn(string user = Admin, string password = AdminPassword)
        {
            Client client = NewClient();
            Assert.Equal(200, (int)client.Post("/en-US/Account/RenviraLogin", "UserName", user, "PassWord", password, "loginType", "force")["StatusCode"]);
            return client;
        }

        public void Dispose()
        {
            Host("stop");
            Mail.Dispose();
            File.WriteAllText(Path.Combine(Root, "SystemConfig.xml"), _systemConfig);
        }

        public class Client
        {
            public readonly HttpClient Http;

            public Client(string url)
            {
                Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false }) { BaseAddress = new Uri(url) };
                Http.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
            }

            /// <summary>Posts the form fields (name, value, name, value...) and parses the JSON answer.</summary>
            public JObject Post(string path, params string[] fields)
            {
                string text = PostText(path, fields);
                return text.Length == 0 ? null : JObject.Parse(text);
            }

            public string PostText(string path, params string[] fields)
            {
                return Send(path, fields).Content.ReadAsStringAsync().Result;
            }

            public HttpResponseMessage Send(string path, params string[] fields)
            {
                var form = new List<KeyValuePair<string, string>>();
                for (int i = 0; i < fields.Length; i += 2)
                    form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
                return Http.PostAsync(path, new FormUrlEncodedContent(form)).Result;
            }
        }
    }

    [CollectionDefinition("web")]
    public class WebCollection : ICollectionFixture<WebApp>
    {
    }
}
