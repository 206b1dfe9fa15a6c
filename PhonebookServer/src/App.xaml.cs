using System.Globalization;
using System.Windows;
using PhonebookServer.HttpServer.Server;
using PhonebookServer.Lang;
using PhonebookServer.Windows;

namespace PhonebookServer
{
    /// <summary>
    /// The window part of the program; Startup.Main runs it once the servers are up.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The directory server started from ComponentConfig.xml (null when none was); the
        /// window's home page shows and controls it.
        /// </summary>
        public HttpWebServer WebServer { get; set; }

        private void OnStartup(object sender, StartupEventArgs e)
        {
            LangUtils.SetLanguage(CultureInfo.CurrentUICulture);
            MainWindow window = new MainWindow();
            window.WebServer = WebServer;
            MainWindow = window;
            window.Show();
        }
    }
}
