/*
 * Archives and removes one account's download logs for a single day, in the same fetch, archive
 * and delete order as the other transfers. GetOverdueDownloadLog pages through the proxy for the
 * day before OverdueDay, and Archive turns the list into a string table and saves it under the
 * download-log folder. Deletion by id happens only after that save returns a path. The proxy,
 * created for OwnerId in the constructor, is used for both reading and deleting.
 */
#pragma warning disable 1591
using System;
using System.Data;
using System.Collections.Generic;

using MiraLin.Entity.Log;

namespace OverdueTracker.DataTransfer
{
    /// <summary>
    /// Moves one account's download logs from the day before OverdueDay into a spreadsheet and then
    /// deletes them.
    /// </summary>
    class DownloadLogTransfer : ATransfer
    {
        /// <summary>
        /// One proxy per instance, shared by the paged fetch and the final delete.
        /// </summary>
        private DownloadLogProxy _downloadLogProxy = null;
        public DownloadLogTransfer(string today, string ownerId)
            : base(today, ownerId)
        {
            // Must be set before StartTransfer runs, since the base log lines and SaveToFile
            // messages include Type.
            this.Type = DownloadLogEntity.CollectionName;
            _downloadLogProxy = new DownloadLogProxy(OwnerId);
        }

        public override void StartTransfer()
        {
            base.StartTransfer();
            Logger.Logger.Trace("TransferLog", "geting overdue download log...");
            List<DownloadLogEntity> downloadLogList = GetOverdueDownloadLog();
            // With no records in the window, only a log line is written and nothing is deleted.
            if (downloadLogList != null && downloadLogList.Count > 0)
            {

                //转储记录
                Logger.Logger.Trace("TransferLog", "archiving overdue download log...");
                // Order matters: the records are archived before their ids are deleted.
                if (!Archive(downloadLogList)) return;

                List<string> creatTimeList = new List<string>();
                foreach (DownloadLogEntity downloadLog in downloadLogList)
                {
                    // Deletion is by each record's IdString.
                    creatTimeList.Add(downloadLog.IdString);
                }

                //删除记录
                if(creatTimeList.Count>0)
                    _downloadLogProxy.DeleteDownloadLogs(creatTimeList);
            }
            else
                Logger.Logger.Trace("TransferLog", "there are no download log suitable");
        }

        /// <summary>
        /// Returns false for a null or empty list without touching the disk.
        /// </summary>
        private bool Archive(List<DownloadLogEntity> logList)
        {
            if (logList == null || logList.Count == 0)
                return false;

            // The file lands in a folder named after the collection under the application base
            // directory, named with OwnerId and Today minus 8.
            string file = GetArchiveFileName(DownloadLogEntity.CollectionName);

            return SaveToFile(GetDataTable(logList), file) != null;
        }

        private DataTable GetDataTable(List<DownloadLogEntity> logList)
        {
            if (logList == null)
                return null;

            DataTable dataTable = new DataTable();

            
            const string COL_LOGID = "logId";
            const string COL_TIME = "CreateTime";
            const string COL_Mac = "Mac";
            const string COL_Result = "Result";
            const string COL_ResponseTime = "ResponseTime";

            // This array sets the column order in the sheet, so Mac comes before logId whatever
            // order the constants are declared in.
            string[] headerCols = { COL_Mac, COL_LOGID, COL_TIME,COL_Result, COL_ResponseTime};
            foreach (string col in headerCols)
            {
                // All five columns are strings, and headers take the column names because no
                // captions are set.
                dataTable.Columns.Add(col, typeof(string));
            }

            foreach (DownloadLogEntity log in logList)
            {

                // Each download log becomes one row, and its values are assigned by column name,
                // so their order here does not matter.
                DataRow row = dataTable.NewRow();
                row[COL_Mac] = log.Mac;
                row[COL_LOGID] = log.logId;
                row[COL_Result] = log.Result;
                row[COL_TIME] = log.CreateTime;
                row[COL_ResponseTime] = log.ResponseTime;
                
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }


        private List<DownloadLogEntity> GetOverdueDownloadLog()
        {
            // Pages are counted from 0 and advance by one per call.
            int page = 0;
            List<DownloadLogEntity> page_list = null;
            List<DownloadLogEntity> _list = new List<DownloadLogEntity>();
            Logger.Logger.Trace("TransferLog", "overdue time=" + OverdueDay);
            string startTime, endTime;
            // The window is one whole day. For Today D it runs from D-8 00:00:00 to D-7 00:00:00.
            var en = DateTime.Parse(OverdueDay);
            en = en.AddDays(-1);
            startTime = en.ToString("yyyy-MM-dd HH:mm:ss");
            en = DateTime.Parse(OverdueDay);

            endTime = en.ToString("yyyy-MM-dd HH:mm:ss");
            // The loop continues only while a page returns exactly 100 logs. For example, 130 logs
            // arrive as 100 and then 30, and the loop ends after two calls. A null page stops it
            // at once.
            do
            {
                Logger.Logger.Trace("TransferLog", "page=" + page + "||overdue day, start time=" + startTime + ", end time=" + endTime);
                page_list = _downloadLogProxy.GetOverdueDownloadLogs(page, startTime, endTime);
                Logger.Logger.Trace("TransferLog", "get one page done");
                if (page_list != null && page_list.Count > 0)
                    _list.AddRange(page_list);
                page++;
            } while (page_list != null && page_list.Count == 100);
            // Holds every record gathered, and is empty, never null, when no page returned any.
            return _list;
        }
    }
}
#pragma warning restore 1591
