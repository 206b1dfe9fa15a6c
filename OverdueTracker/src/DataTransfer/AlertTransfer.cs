/*
 * Archives and removes one account's alerts for a single day. StartTransfer gathers every page of
 * alerts in the window through the proxy and writes them to one spreadsheet. Only when that write
 * succeeds does it delete them by id in a single call. The proxy is built for OwnerId in the
 * constructor and serves both the fetch and the delete. Type is set to the alert collection name
 * before any work, because the base class's log lines read it.
 */
#pragma warning disable 1591
using System;
using System.Data;
using System.Collections.Generic;

using MiraLin.Entity.Log;
namespace OverdueTracker.DataTransfer
{
    /// <summary>
    /// Moves one account's alerts from the day before OverdueDay into a spreadsheet and then
    /// deletes them.
    /// </summary>
    class AlertTransfer : ATransfer
    {
        /// <summary>
        /// Created once per instance and shared by GetOverdueAlert and the delete step in
        /// StartTransfer.
        /// </summary>
        private AlertProxy _alertProxy = null;
        public AlertTransfer(string today, string ownerId)
            : base(today, ownerId)
        {
            // Type is null until this assignment, and StartTransfer and SaveToFile in the base
            // class both put it into their log lines.
            this.Type = AlertEntity.CollectionName;
            _alertProxy = new AlertProxy(OwnerId);
        }

        public override void StartTransfer()
        {
            // Writes the start line with Type and OwnerId before anything is fetched.
            base.StartTransfer();
            Logger.Logger.Trace("TransferLog", "geting overdue alert...");
            List<AlertEntity> alertList = GetOverdueAlert();
            // A null or empty result skips both archiving and deletion, so no alert is removed
            // when none fall in the window.
            if (alertList != null && alertList.Count > 0)
            {

                //转储记录
                Logger.Logger.Trace("TransferLog", "archiving overdue alert...");
                // Order matters: the records are written to the archive before their ids are
                // deleted.
                if (!Archive(alertList))
                {
                    // Every fetched alert stays in storage, and a rerun with the same Today would
                    // compute the same window and fetch them again.
                    Logger.Logger.Trace("TransferLog", "archiving overdue alert failed, records kept");
                    return;
                }

                List<string> creatTimeList = new List<string>();
                foreach (AlertEntity alert in alertList)
                {
                    // Deletion is by each record's IdString.
                    creatTimeList.Add(alert.IdString);
                }

                //删除记录
                if(creatTimeList.Count>0)
                    _alertProxy.DeleteAlerts(creatTimeList);
            }
            else
                Logger.Logger.Trace("TransferLog", "there are no alert suitable");
        }

        private bool Archive(List<AlertEntity> alertList)
        {
            if (alertList == null || alertList.Count == 0)
                return false;

            // No owner is passed, so the name falls back to OwnerId and carries the date Today
            // minus 8, the day the fetch window starts.
            string file = GetArchiveFileName(AlertEntity.CollectionName);

            // SaveToFile returns the written path, or null when the export failed, so true means
            // the spreadsheet was written.
            return SaveToFile(GetDataTable(alertList), file) != null;
        }

        private DataTable GetDataTable(List<AlertEntity> alertList)
        {
            if (alertList == null)
                return null;

            DataTable _dataTable = new DataTable();

            const string COL_MAC = "Mac";
            const string COL_IsClear = "IsClear";
            const string COL_TYPE = "Type";
            const string COL_LEVEL = "Level";
            const string COL_TIME = "CreateTime";
            const string COL_REMARK = "Remark";
            const string COL_UnbindTime = "UnbindTime";

            string[] headerCols = { COL_MAC, COL_IsClear, COL_TYPE, COL_LEVEL, COL_TIME, COL_REMARK, COL_UnbindTime };
            foreach (string col in headerCols)
            {
                // Every column is typed string, which suits the exporter since it writes each
                // value as text anyway.
                _dataTable.Columns.Add(col, typeof(string));
            }

            foreach (AlertEntity alert in alertList)
            {

                // Rows keep list order, which is the order the pages arrived in.
                DataRow row = _dataTable.NewRow();
                row[COL_MAC] = alert.Mac;
                row[COL_IsClear] = alert.IsClear;
                // Type and level are stored as enum names. A value with no defined name gives
                // null, leaving the cell empty.
                row[COL_TYPE] = Enum.GetName(typeof(WarnType), alert.Type);
                row[COL_LEVEL] = Enum.GetName(typeof(AlertLevel), alert.Level);
                row[COL_TIME] = alert.CreateTime;
                row[COL_REMARK] = alert.Remark;
                row[COL_UnbindTime] = alert.UnbindTime;
                _dataTable.Rows.Add(row);
            }

            return _dataTable;
        }


        private List<AlertEntity> GetOverdueAlert()
        {
            int page = 0;
            List<AlertEntity> page_list = null;
            List<AlertEntity> _list = new List<AlertEntity>();
            Logger.Logger.Trace("TransferLog", "overdue time=" + OverdueDay);
            string startTime, endTime;
            // The window is one whole day. For Today D it runs from D-8 00:00:00 to D-7 00:00:00.
            var en = DateTime.Parse(OverdueDay);
            en = en.AddDays(-1);
            startTime = en.ToString("yyyy-MM-dd HH:mm:ss");
            en = DateTime.Parse(OverdueDay);

            endTime = en.ToString("yyyy-MM-dd HH:mm:ss");
            // Paging goes on only while a page holds exactly 100 alerts. For example, 250 alerts
            // come as 100, 100 and 50, stopping after three calls, while exactly 200 need a third
            // call that returns none. A null page also ends the loop, and the alerts already
            // gathered are still returned.
            do
            {
                Logger.Logger.Trace("TransferLog", "page=" + page + "||overdue day, start time=" + startTime + ", end time=" + endTime);
                // page is zero-based, and the same start and end strings go with every call.
                page_list = _alertProxy.GetOverdueAlerts(page, startTime, endTime);
                Logger.Logger.Trace("TransferLog", "get one page done");
                if (page_list != null && page_list.Count > 0)
                    _list.AddRange(page_list);
                page++;
            } while (page_list != null && page_list.Count == 100);
            return _list;
        }

    }
}
#pragma warning restore 1591
