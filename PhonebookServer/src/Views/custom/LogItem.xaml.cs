using System.Windows;
using System.Windows.Controls;
using PhonebookServer.DataAPI;

namespace PhonebookServer.Views.custom
{
    /// <summary>
    /// One row of the log page: a tick box, the number, time, action text and an editable remark
    /// (a changed remark is handed to UpdateLogEvent when the box loses focus).
    /// </summary>
    public partial class LogItem : UserControl
    {
        public delegate void UpdateLogHandler(LogInfo log);

        public event UpdateLogHandler UpdateLogEvent;

        public LogInfo Log { get; private set; }

        public bool CheckState
        {
            get { return CheckBox.IsChecked == true; }
            set { CheckBox.IsChecked = value; }
        }

        public LogItem(LogInfo log)
        {
            InitializeComponent();
            Log = log;
            TimeTBlock.Text = log.CreateTime;
            ActionTBlock.Text = log.Action;
            RemarkTBox.Text = log.Remark;
        }

        private void RemarkLostFocus(object sender, RoutedEventArgs e)
        {
            string remark = RemarkTBox.Text;
            if (remark == (Log.Remark ?? string.Empty))
                return;
            Log.Remark = remark;
            if (UpdateLogEvent != null)
                UpdateLogEvent(Log);
        }
    }
}
