using System.Windows;
using PhonebookServer.HttpServer.Server;
using PhonebookServer.Pages;

namespace PhonebookServer.Windows
{
    /// <summary>
    /// The program's window: the home page (directory server start/stop, port and login), the
    /// phonebook editor and the log page, one shown at a time.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The HTTP directory server; the one started from ComponentConfig.xml, or null until the
        /// home page starts one.
        /// </summary>
        public HttpWebServer WebServer { get; set; }

        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ShowHome(null, null);
        }

        // Each page is made anew when shown, so it loads the current data.
        private void ShowHome(object sender, RoutedEventArgs e)
        {
            PageFrame.Content = new Home(this);
        }

        private void ShowPhonebook(object sender, RoutedEventArgs e)
        {
            PageFrame.Content = new TelephoneBook(this);
        }

        private void ShowLog(object sender, RoutedEventArgs e)
        {
            PageFrame.Content = new Log();
        }
    }
}
