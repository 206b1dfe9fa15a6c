/*
 * Lists stored log entries as checkable rows and lets the user edit a row's note, delete the
 * checked rows or clear them all. RefreshPage reloads entries through LogInfoHandler and
 * LogUtils.ParseLogList, and FillLog rebuilds the rows from them. _items holds the rows of the
 * latest build and is what the select and delete actions read. Both delete actions ask for
 * confirmation, then call RefreshPage so the list matches storage.
 */
using PhonebookServer.Lang;
using PhonebookServer.DataAPI;
using PhonebookServer.Views.custom;
using PhonebookServer.Windows;
using PhonebookServer.Utils;
using System.Collections.Generic;

using System.Windows.Controls;
using System.Windows;

namespace PhonebookServer.Pages
{
    public partial class Log : Page
    {
        /// <summary>
        /// Rows from the most recent CreateList call, in display order; FillLog does not replace it
        /// when no logs are loaded.
        /// </summary>
        List<LogItem> _items = null;
        /// <summary>
        /// Parsed entries from the last RefreshPage, the source FillLog builds rows from.
        /// </summary>
        List<LogInfo> _logs = null;

        public Log()
        {
            InitializeComponent();
        }

        //加载页面
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshPage();
        }

        //清除全选
        private void UnCheckAll(object sender, RoutedEventArgs e)
        {
            SetCheckState2LogItmes(false);
        }

        //全选
        private void CheckAll(object sender, RoutedEventArgs e)
        {
            SetCheckState2LogItmes(true);
        }

        //删除日志
        private void DeleteLog(object sender, RoutedEventArgs e)
        {
            //接收要删除的日志id
            List<int> ids = new List<int>();
            if (_items != null && _items.Count > 0)
            {
                foreach (LogItem l in _items)
                {
                    // Collects the Ids of checked rows only.
                    if (l.CheckState)
                        ids.Add(l.Log.Id);
                }
                // When nothing is checked, it returns without showing the confirmation dialog.
                if (ids == null || ids.Count == 0)
                    return;

                else
                {
                    //如果弹窗点击确定就删除
                    if (UMessageBox.show(LangUtils.GetDynamicString("STR_TIP"),
                        LangUtils.GetDynamicString("MSG_DEL_WARN"),
                        LangUtils.GetDynamicString("STR_YES"),
                        LangUtils.GetDynamicString("STR_NO"),
                        false))
                    {
                        //执行删除操作
                        LogInfoHandler.DeleteLogs(ids);
                        //刷新页面
                        RefreshPage();
                    }
                }
            }
        }

        //刷新日志列表
        public void RefreshPage()
        {
            _logs = LogUtils.ParseLogList(LogInfoHandler.GetLogInfos());
            FillLog();
        }

        //清空日志
        private void CleanLogs(object sender, RoutedEventArgs e)
        {
            // Clearing is offered only when rows were built, so an empty page shows no dialog.
            if (_items != null && _items.Count > 0)
            {
                //如果弹窗点击确定就删除
                if (UMessageBox.show(LangUtils.GetDynamicString("STR_TIP"),
                        LangUtils.GetDynamicString("MSG_CLEAN_WARN"),
                        LangUtils.GetDynamicString("STR_YES"),
                        LangUtils.GetDynamicString("STR_NO"),
                        false))
                {
                    //执行删除操作
                    LogInfoHandler.DeleteAllLogs();
                    //刷新页面
                    RefreshPage();
                }
            }
        }

        //给日志列表设置checkbox
        private void SetCheckState2LogItmes(bool check)
        {
            // Sets the check state on every row built so far.
            if (_items != null && _items.Count > 0)
            {
                foreach (LogItem item in _items)
                {
                    item.CheckState = check;
                }
            }
        }


        //创建日志列表
        private StackPanel CreateList(List<LogInfo> logs)
        {
            StackPanel sp = null;
            if (logs != null && logs.Count > 0)
            {

                // A 3-unit top margin spaces consecutive rows.
                Thickness margin = new Thickness(0, 3, 0, 0);

                sp = new StackPanel();
                //存储日志
                _items = new List<LogItem>();

                //以1为索引开头
                int i = 0;
                // The counter i gives a 1-based display number: the first row shows "1" and the
                // third shows "3".
                for (int n = 0; n < logs.Count; n++)
                {
                    LogItem item = new LogItem(logs[n]);
                    //更改日志备注方法
                    item.UpdateLogEvent += new LogItem.UpdateLogHandler(UpdataLog);

                    item.IndexTBox.Text = (i += 1) + "";
                    item.Margin = margin;

                    _items.Add(item);
                    sp.Children.Add(item);
                }
            }
            // Returns null for a null or empty list.
            return sp;
        }

        //修改日志备注
        private void UpdataLog(LogInfo log)
        {
            LogInfoHandler.ModifyLog(log);
        }

        //添加日志列表
        private void FillLog()
        {
            //清空列表内容
            LogList.Content = null;
            //取消全选
            if (ChkAll.IsChecked.Value)
                ChkAll.IsChecked = false;

            // With no logs, the list content stays null and no rows are built.
            if (_logs == null || _logs.Count == 0)
            {
                return;
            }
            LogItems = CreateList(_logs);
            LogList.Content = LogItems;
        }
    }
}
