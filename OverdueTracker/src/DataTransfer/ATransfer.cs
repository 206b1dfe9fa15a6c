/*
 * Base class for transfer jobs that archive overdue records. It holds the run date (Today), the
 * owner and the record Type, derives the cutoff date and the archive workbook path from Today, and
 * writes a DataTable to that path through ExcelOperateUtils. Today must be text that
 * DateTime.Parse accepts, or OverdueDay and GetArchiveFileName throw.
 */
#pragma warning disable 1591
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Data;

using MiraLin.Entity.Log;
using MiraLin.Entity.Account;

using OverdueTracker.Utils;


namespace OverdueTracker.DataTransfer
{
    abstract class ATransfer
    {
        private const int OVERDUE_DAY = -7;

        public string Type
        {
            get;
            set;
        }

        public string Today
        {
            get;
            set;
        }

        public string OwnerId
        {
            get;
            set;
        }

        /// <summary>
        /// Seven days before Today, formatted with a time of day that is kept from Today.
        /// </summary>
        public string OverdueDay
        {
            get
            {
                string date = DateTime.Parse(Today).AddDays(OVERDUE_DAY).ToString("yyyy-MM-dd HH:mm:ss");
                return date;
            }
        }

        private string _backupRoot = null;
        public ATransfer(string today, string ownerId)
        {
            Today = today;
            OwnerId = ownerId;
            _backupRoot = AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Builds &lt;base&gt;/&lt;type&gt;/&lt;type&gt;&lt;owner&gt;_&lt;date&gt;.xls, where the
        /// date is eight days before Today, one day before the OverdueDay cutoff. A blank owner
        /// falls back to OwnerId, so type "Log" with OwnerId "42" gives "Log42_...". The type
        /// folder is created if needed, but the file is not.
        /// </summary>
        public string GetArchiveFileName(string type, string owner = "")
        {
            string appRootPath = Path.Combine(_backupRoot, type);
            string endDate, fileName;
            var enday = DateTime.Parse(Today);
            enday=enday.AddDays(-8);
            endDate = enday.ToString("yyyy-MM-dd");
            fileName = appRootPath + "/" + type+(owner==null || owner.Trim().Length==0?OwnerId:owner) + "_" + endDate + ".xls";
            if (!Directory.Exists(appRootPath))
                Directory.CreateDirectory(appRootPath);
            return fileName;
        }

        //对每种类型的转储逻辑进行控制
        public string SaveToFile(DataTable dataTable,string file)
        {
            // The folder part keeps its trailing separator, which ExportExcel needs because it
            // joins path and name by plain concatenation. Both trace lines are written even when
            // the export returns null.
            string fileName = Path.GetFileName(file);
            int index = file.IndexOf(fileName);
            string filePath = file.Substring(0, index);
            var excelUtils = new ExcelOperateUtils();
            string saveFile = excelUtils.ExportExcel(dataTable, filePath, fileName);
            OverdueTracker.Logger.Logger.Trace("TransferLog", "saved overdue " + Type + " to file [" + saveFile + "]");
            OverdueTracker.Logger.Logger.Trace("TransferLog", "finished transfer for [" + Type + "].");
            return saveFile;
        }

        /// <summary>
        /// 首先，获取超时记录
        /// 其次，转储记录
        /// 最后，删除记录
        /// </summary>
        public virtual void StartTransfer()
        {
            OverdueTracker.Logger.Logger.Trace("TransferLog", "start transfering [" + Type + "], user id is " + OwnerId + " ...");
        }
    }
}
#pragma warning restore 1591
