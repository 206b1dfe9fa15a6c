/*
 * Archives and removes one account's user operation logs for a single day. GetOverdueLog pages
 * through the proxy over the day before OverdueDay, and GetDataTable looks up the owner's account
 * and rewrites each Action into readable text before building the table. The table is saved as a
 * spreadsheet, and only after a successful save are the records deleted by id. The same list
 * object flows through parsing, export and deletion.
 */
#pragma warning disable 1591
using System;
using System.Data;
using System.Collections.Generic;

using MiraLin.Entity.Log;
using MiraLin.Entity.Account;

using OverdueTracker.Utils;

namespace OverdueTracker.DataTransfer
{
    /// <summary>
    /// Moves one account's user operation logs from the day before OverdueDay into a spreadsheet
    /// and then deletes them.
    /// </summary>
    class LogTransfer : ATransfer
    {
        private LogProxy _logProxy = null;
        public LogTransfer(string today, string ownerId)
            : base(today, ownerId)
        {
            this.Type = LogEntity.CollectionName;
            // The proxy is built for OwnerId and reused for both the fetch and the delete.
            _logProxy = new LogProxy(OwnerId);
        }

        public override void StartTransfer()
        {
            // Logs the start with Type, which the constructor has just set to the log collection
            // name.
            base.StartTransfer();
            Logger.Logger.Trace("TransferLog", "geting overdue log...");
            var logList = GetOverdueLog();
            // No fetched logs means no file is written and nothing is deleted.
            if (logList != null && logList.Count > 0)
            {

                //转储记录
                Logger.Logger.Trace("TransferLog", "archiving overdue log...");
                // Order matters: the records are archived before their ids are deleted.
                if (!this.Archive(logList)) return;

                //删除记录
                List<string> creatTimeList = new List<string>();

                // Ids come from the same list that GetDataTable already rewrote, so parsing
                // changes only Action and leaves IdString for deletion as fetched.
                foreach (LogEntity log in logList)
                {
                    // Deletion is by each record's IdString.
                    creatTimeList.Add(log.IdString);
                }
                if(creatTimeList.Count>0)
                    _logProxy.DeleteLogs(creatTimeList);
            }
            else
                Logger.Logger.Trace("TransferLog", "there are no log suitable");
        }

        /// <summary>
        /// Empty or null input returns false, which StartTransfer treats like a failed save.
        /// </summary>
        private bool Archive(List<LogEntity> logList)
        {
            if (logList == null || logList.Count == 0)
                return false;

            // The sheet file takes OwnerId in its name and the date Today minus 8.
            string file = GetArchiveFileName(LogEntity.CollectionName);

            // True only when the exporter returned the path of the written file.
            return SaveToFile(GetDataTable(logList), file) != null;
        }

        private DataTable GetDataTable(List<LogEntity> logList)
        {
            if (logList == null)
                return null;

            // The table is unnamed, so the sheet takes the file name without its extension.
            DataTable dataTable = new DataTable();

            const string COL_USER = "User";
           
            const string COL_ACTION = "Action";
            const string COL_TIME = "CreateTime";
            const string COL_REMARK = "Remark";
            const string COL_ARGS = "Arguments";

            string[] headerCols = { COL_USER, COL_ACTION, COL_TIME, COL_REMARK, COL_ARGS };
            foreach (string col in headerCols)
            {
                dataTable.Columns.Add(col, typeof(string));
            }

            //解析日志字符串
            var proxy = new AccountProxy();
            // One account lookup per archive, and a missing account gives null here, which the
            // null-conditional below passes on as a null language.
            var acc = proxy.GetAccountById(OwnerId);
            // Actions are translated in place into the account's last language. If the account or
            // its language is missing, zh-CN is used. Only Action changes; Arguments are written
            // as stored.
            LogUtils.ParseLogList(logList, acc?.LastLang);

            // By this point each Action holds the parsed text, not the stored code.
            foreach (LogEntity log in logList)
            {

                DataRow row = dataTable.NewRow();
                row[COL_USER] = log.User;
                row[COL_REMARK] = log.Remark;
                row[COL_TIME] = log.CreateTime;
                row[COL_ACTION] = log.Action;
                row[COL_ARGS] = log.Arguments;
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }


        private List<LogEntity> GetOverdueLog()
        {
            int page = 0;
            List<LogEntity> page_list = null;
            List<LogEntity> _list = new List<LogEntity>();
            Logger.Logger.Trace("TransferLog", "overdue time=" + OverdueDay);
            string startTime, endTime;
            // The window is one whole day. For Today D it runs from D-8 00:00:00 to D-7 00:00:00.
            var en = DateTime.Parse(OverdueDay);
            en = en.AddDays(-1);
            startTime = en.ToString("yyyy-MM-dd HH:mm:ss");
            en = DateTime.Parse(OverdueDay);

            endTime = en.ToString("yyyy-MM-dd HH:mm:ss");
            // Fetching continues only while a page has exactly 100 logs. For example, 100 and then
            // 0 takes two calls and returns 100 logs. A null page ends it too.
            do
            {
                Logger.Logger.Trace("TransferLog", "page=" + page + "||overdue day, start time=" + startTime + ", end time=" + endTime);
                // Start and end stay fixed, and only page changes between calls.
                page_list = this._logProxy.GetOverdueLogs(page, startTime, endTime);
                Logger.Logger.Trace("TransferLog", "get one page done");
                if (page_list != null && page_list.Count > 0)
                    _list.AddRange(page_list);
                page++;
            } while (page_list != null && page_list.Count == 100);
            // Never null, and empty when the window had no logs.
            return _list;
        }

    }
}
#pragma warning restore 1591
