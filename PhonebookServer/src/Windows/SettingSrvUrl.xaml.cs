using System;
using System.Collections.Generic;
using System.Windows;
using PhonebookServer.Utils;

namespace PhonebookServer.Windows
{
    /// <summary>
    /// Asks for the address the phones reach the directory server at (put into an exported
    /// directory menu); SetSrvUrlEvent gives it when confirmed.
    /// </summary>
    public partial class SettingSrvUrl : Window
    {
        public delegate void SetSrvUrlHandler(string url);

        public event SetSrvUrlHandler SetSrvUrlEvent;

        public SettingSrvUrl()
        {
            InitializeComponent();
            // The running server's address, else this machine's first address.
            MainWindow main = Application.Current == null ? null : Application.Current.MainWindow as MainWindow;
            if (main != null && main.WebServer != null && main.WebServer.IsRunning)
            {
                UrlTBox.Text = main.WebServer.ServerUri.ToString();
            }
            else
            {
                List<string> ips = NetworkUtil.GetAllIP();
                UrlTBox.Text = "http://" + (ips.Count > 0 ? ips[0] : "127.0.0.1") + "/";
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            string url = UrlTBox.Text.Trim();
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            {
                TipTBlock.Visibility = Visibility.Visible;
                return;
            }
            Close();
            if (SetSrvUrlEvent != null)
                SetSrvUrlEvent(url);
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
