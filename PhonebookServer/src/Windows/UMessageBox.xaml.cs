using System.Windows;
using PhonebookServer.Lang;

namespace PhonebookServer.Windows
{
    /// <summary>
    /// A modal message box in the program's language.
    /// </summary>
    public partial class UMessageBox : Window
    {
        private UMessageBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A message with one OK button.
        /// </summary>
        public static bool show(string message)
        {
            return show(LangUtils.GetDynamicString("STR_TIP"), message, LangUtils.GetDynamicString("STR_OK"), null, true);
        }

        /// <summary>
        /// A question: true when the yes button was pressed. singleButton leaves out the no button.
        /// </summary>
        public static bool show(string title, string message, string yesText, string noText, bool singleButton)
        {
            UMessageBox box = new UMessageBox();
            box.Title = title;
            box.MessageTBlock.Text = message;
            box.YesBtn.Content = yesText;
            box.NoBtn.Content = noText;
            box.NoBtn.Visibility = singleButton ? Visibility.Collapsed : Visibility.Visible;
            Window owner = Application.Current == null ? null : Application.Current.MainWindow;
            if (owner != null && owner != box && owner.IsVisible)
                box.Owner = owner;
            else
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return box.ShowDialog() == true;
        }

        private void OnYes(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnNo(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
