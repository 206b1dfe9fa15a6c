/*
 * Base class for archivers of overdue data: it holds the owner and cutoff passed to the
 * constructor and makes sure ExtKits/OverdueTracker exists under the web app root. It builds
 * archive paths there and writes DataTables to Excel files; subclasses override Backup.
 */
using BelsaRix.Modules.FileIO;
using System;
using System.Data;
using System.IO;
using System.Web;

namespace BelsaRix.Maintain.Backup
{
    public class Backuper
    {
        public string OwnerId { get; set; }
        public string OverdueTime { get; set; }
        private string _backupPath = null;
        public Backuper(string overdueTime, string ownerId)
        {
            OverdueTime = overdueTime;
            OwnerId = ownerId;
            _backupPath = HttpRuntime.AppDomainAppPath.ToString() + "ExtKits/OverdueTracker";
            if (!Directory.Exists(_backupPath))
                Directory.CreateDirectory(_backupPath);
        }
        public virtual void Backup()
        {
        }
        /// <summary>
        /// 获取备份文件名
        /// </summary>
        public string GetArchiveFileName(string colName,string mac="")
        {
            string toDayPath = _backupPath + "/" + colName;
            string fileName = null;
            if (mac == null || mac.Trim().Length == 0)
                fileName = colName + OwnerId;
            else
                fileName = colName + mac;
            fileName = fileName + "_" + OverdueTime + "_(Manual).xls";
            return toDayPath + "/" + fileName;
        }
        /// <summary>
        /// 保存到excel文件
        /// </summary>
        public void SaveToFile(DataTable dataTable, string file)
        {
            ExcelOperate excelOperate = new ExcelOperate();
            excelOperate.ExportExcel(dataTable, file);
        }
    }
}
