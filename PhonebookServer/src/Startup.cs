using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using PhonebookServer.DataAPI;
using PhonebookServer.DataAPI.NamedPipesInterface;
using PhonebookServer.Database;
using PhonebookServer.HttpServer.Server;
using PhonebookServer.Utils;

namespace PhonebookServer
{
    /// <summary>
    /// The program's start: makes the database on first run, reads ComponentConfig.xml, starts the
    /// pipe server (the web app's API) and, when the config gives a port, the HTTP directory; then
    /// shows the window. Where there is no window toolkit (WPF under Mono) it keeps serving
    /// without the window until Power.ShutDown ends it. This class touches no WPF type, so that
    /// it loads where WPF does not.
    /// </summary>
    public static class Startup
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                if (!SQLiteConfig.DB_INITED || !File.Exists(SQLiteConfig.DB_FILE))
                    new SQLiteManager().OnCreate();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PhonebookServer: cannot create the database " + SQLiteConfig.DB_FILE + ": " + ex.Message);
                return 1;
            }
            if (!SQLiteHelper.EncryptionSupported)
                Console.WriteLine("PhonebookServer: this SQLite has no encryption; the database is not encrypted.");

            ComponentConfig config = ComponentConfig.Read();

            PipeServer pipeServer = new PipeServer(config == null ? null : config.PipeName);
            try
            {
                pipeServer.Start();
                Console.WriteLine("PhonebookServer: pipe " + pipeServer.PipeName + " ready");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PhonebookServer: cannot create pipe " + pipeServer.PipeName + ": " + ex.Message);
                return 1;
            }

            HttpWebServer webServer = StartWebServer(config);

            try
            {
                RunWindow(webServer);
                // the window was closed: the program ends
                pipeServer.Stop();
                if (webServer != null)
                    webServer.Stop();
                return 0;
            }
            catch (Exception ex)
            {
                // no WPF (Mono) or no display
                Console.WriteLine("PhonebookServer: no window (" + ex.GetType().Name + ": " + ex.Message + "); serving without it");
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// The directory server of the config, started with its address and port; null when the
        /// config gives no port. It always asks for Basic credentials: the config's login
        /// (AuthName/AuthPwd) or a phonebook account (the web app adds one per user and provisions
        /// its phones with it), so that no user's phonebook is served to anyone else.
        /// </summary>
        private static HttpWebServer StartWebServer(ComponentConfig config)
        {
            if (config == null || config.Port <= 0)
                return null;
            HttpWebServer server = new HttpWebServer(config.ServerAddress);
            server.Port = config.Port;
            BasicAuthenticator authenticator = (BasicAuthenticator)server.Authenticator;
            if (!string.IsNullOrEmpty(config.AuthName) && !string.IsNullOrEmpty(config.AuthPwd))
                authenticator.AddUser(config.AuthName, config.AuthPwd);
            server.RequireAuthentication = true;
            try
            {
                server.Start();
                Uri serverUri = server.ServerUri;
                LogInfoHandler.AddLog("MSG_START_SERVER", serverUri.ToString());
                Console.WriteLine("PhonebookServer: directory at " + serverUri + " (port " + server.Port + ")");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PhonebookServer: cannot start the directory on port " + config.Port + ": " + ex.Message);
            }
            return server;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunWindow(HttpWebServer webServer)
        {
            App app = new App();
            app.WebServer = webServer;
            app.InitializeComponent();
            app.Run();
        }
    }
}
