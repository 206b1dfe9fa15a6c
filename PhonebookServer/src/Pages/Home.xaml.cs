/*
 * Shows and controls the embedded HTTP server from a WPF page, sharing the server object through
 * the owning MainWindow's WebServer property. On load it fills in the contact and directory
 * counts, the port (the running server's port or the next free one), the local IP list and any
 * stored account, then calls UpdateInfo. Port input is limited to digit keys, and each edit is
 * range-checked and tested for use before the start button is enabled. OnOffWebServer stops the
 * server or builds a new one with the chosen address, optional basic auth and port, and UpdateInfo
 * then syncs the controls with the server state.
 */
using PhonebookServer.DataAPI;
using PhonebookServer.Lang;
using PhonebookServer.Handler;
using PhonebookServer.HttpServer;
using PhonebookServer.HttpServer.Server;
using PhonebookServer.Utils;
using PhonebookServer.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Runtime.Caching;

namespace PhonebookServer.Pages
{

    public partial class Home : Page
    {
        /// <summary>
        /// The owning window, whose WebServer property is the server this page starts, stops and
        /// reads; handlers dereference it without a null check.
        /// </summary>
        MainWindow _window = null;

        public Home(MainWindow window)
        {
            _window = window;
            InitializeComponent();
        }

        //加载页面
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            contactLbl.Content = PhonebookHandler.GetContactCount();
            dirLbl.Content = PhonebookHandler.GetDirectoryCount();
            if (_window.WebServer != null && _window.WebServer.IsRunning)
            {
                // A running server keeps its own port, so the field shows that rather than a newly
                // chosen free port.
                portLbl.Text = _window.WebServer.Port + "";
            }
            else
                portLbl.Text = PortManager.GetNextAvailablePort() + "";

            List<string> localIPList = NetworkUtil.GetAllIP();
            foreach(var i in localIPList)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = i;
                ipCBox.Items.Add(i);
            }
            // Preselects the first address that NetworkUtil.GetAllIP returned.
            ipCBox.SelectedIndex = 0;

            //初始化用户密码
            var accont = new AccountModel().GetFirstAccount();
            if(accont != null)
            {
                authNameLbl.Text = accont.Username;
                // The stored password is a byte array decoded as UTF-8 with no BOM; with
                // throwOnInvalidBytes false, bad bytes become replacement characters instead of
                // throwing.
                var encoding = new UTF8Encoding(false, false);
                authPwdLbl.Tag = true;
                authPwdLbl.Password = accont.Password != null && accont.Password.Length > 0
                    ? encoding.GetString(accont.Password)
                    : string.Empty;
            }
            UpdateInfo();
        }

        //启动服务器_检查服务器端口输入
        private void PortCheck(object sender, KeyEventArgs e)
        {
            // Only top-row and numpad digits pass; setting Handled swallows every other key, such
            // as letters or minus.
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }

        //启动服务器_检查服务器端口是否被占用，如果被占用就报出错误提示
        private void PortChange(object sender, TextChangedEventArgs e)
        {
            if (_window.WebServer == null || _window.WebServer.IsRunning == false)
            {
                // The button is disabled first and re-enabled only when the new text is an
                // in-range port that is free.
                onOffBtn.IsEnabled = false;
                var textbox = sender as TextBox;
                TextChange[] changes = new TextChange[e.Changes.Count];
                e.Changes.CopyTo(changes, 0);
                // Only the first reported change is examined.
                var offset = changes[0].Offset;
                if (changes[0].AddedLength > 0 || changes[0].RemovedLength > 0)
                {
                    int rsl = 0;
                    // Empty, non-numeric or fractional text fails TryParse. Values outside
                    // 0 to 65535, e.g. "-1" or "70000", are rejected.
                    if (!int.TryParse(textbox.Text, out rsl) || rsl < 0 || rsl > 65535)
                    {
                        // Undoes just the inserted characters, e.g. typing "9" at offset 4 of
                        // "6553" gives "65539", which is above 65535, so the "9" is removed and
                        // "6553" remains.
                        if (changes[0].AddedLength > 0)
                        {
                            textbox.Text = textbox.Text.Remove(offset, changes[0].AddedLength);
                        }
                        textbox.Select(0, textbox.Text.Length);
                    }
                    else
                    {

                        // For a valid number, a port already in use shows the tip and leaves the
                        // button disabled.
                        if (NetworkUtil.PortInUse(Convert.ToInt32(rsl)))
                        {
                            portTipLbl.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            portTipLbl.Visibility = Visibility.Hidden;
                            onOffBtn.IsEnabled = true;
                        }
                    }
                }
            }
        }

        //点击开启web服务器按钮
        private void OnOffWebServer(object sender, RoutedEventArgs e)
        {
            if (_window.WebServer != null && _window.WebServer.IsRunning)
            {
                _window.WebServer.Stop();
                LogInfoHandler.AddLog("MSG_STOP_SERVER", null);
            }
            else
            {
                var ipAddress = ipCBox.Text.Trim();
                var authName = authNameLbl.Text.Trim();
                var authPwd = authPwdLbl.Password.Trim();

                // Each start builds a new server object bound to the selected address.
                _window.WebServer = new HttpWebServer(ipAddress);
                var authenticator = (BasicAuthenticator)_window.WebServer.Authenticator;
                // Auth is switched off and users cleared first, so it is on only when both trimmed
                // name and password are non-empty.
                _window.WebServer.RequireAuthentication = false;
                authenticator.ClearUser();
                if (authName != null && authName.Length > 0 && authPwd != null && authPwd.Length > 0)
                {
                    authenticator.AddUser(authName, authPwd);
                    // The credentials are also saved so OnLoaded can prefill them next time.
                    new AccountHandler().AddOrUpdateAccount(authName, authPwd);
                    _window.WebServer.RequireAuthentication = true;
                    LogInfoHandler.AddLog("MSG_ADD_AUTH", null);
                }
                var port = portLbl.Text.Trim();
                // Parse depends on PortChange having enabled the button only for an in-range
                // number.
                _window.WebServer.Port = Int32.Parse(port);

                _window.WebServer.Start();
                // ServerUri is read after Start so the log records the address actually served.
                LogInfoHandler.AddLog("MSG_START_SERVER", _window.WebServer.ServerUri.ToString());
            }
            UpdateInfo();
        }

        public void UpdateInfo()
        {
            // Before any server exists, the controls keep their designer state.
            if (_window.WebServer == null)
                return;

            // Inputs are locked while running so the shown settings match the running server.
            portLbl.IsEnabled = !_window.WebServer.IsRunning;
            authNameLbl.IsEnabled = !_window.WebServer.IsRunning;
            authPwdLbl.IsEnabled = !_window.WebServer.IsRunning;
            ipCBox.IsEnabled = !_window.WebServer.IsRunning;
            pbSrvLink.Visibility = _window.WebServer.IsRunning ? Visibility.Visible : Visibility.Hidden;
            onOffBtn.Content = _window.WebServer.IsRunning
                    ? LangUtils.GetDynamicString("STR_STOP")
                    : LangUtils.GetDynamicString("STR_START")
                    ;
            // CopyServerAddr reads this content, which is null while stopped.
            pbSrvLbl.Content = _window.WebServer.IsRunning ? _window.WebServer.ServerUri : null;

            if (!string.IsNullOrEmpty(authNameLbl.Text))
            {
                var policy = new CacheItemPolicy();
                // NotRemovable keeps the cache from evicting the user id under memory pressure.
                policy.Priority = CacheItemPriority.NotRemovable;
                //设置
                MemoryCache.Default.Set("ApplicationUserId", new AccountHandler().GetUserId(authNameLbl.Text.Trim()), policy, null);
            }
        }

        private void CopyServerAddr(object sender, RoutedEventArgs e)
        {
            // Copies the URI that UpdateInfo placed in pbSrvLbl.
            string addr = pbSrvLbl.Content.ToString();
            Clipboard.SetDataObject(addr);
        }

        private void CopyMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Hovering the copy image shows a hand cursor and a localized tooltip.
            System.Windows.Controls.Image img = (System.Windows.Controls.Image)sender;
            img.Cursor = System.Windows.Input.Cursors.Hand;
            img.ToolTip = LangUtils.GetDynamicString("STR_COPY");
        }
    }
}
