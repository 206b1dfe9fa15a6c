/*
 * Archives overdue access logs, then deletes them. Backup turns OverdueTime into one formatted
 * cutoff string, lists the owner's logs, and for each distinct MAC pages through that MAC's
 * overdue entries with GetBackupEgsLog. Each non-empty result becomes a string-column DataTable
 * saved to that MAC's archive file through the base class. Deletion with the same cutoff string
 * comes last and runs even when nothing was exported, so anything not yet saved is still lost.
 */
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BelsaRix.Maintain.Backup
{
    /// <summary>
    /// Exports the owner's overdue access logs to a separate Excel file per device MAC, then
    /// deletes overdue logs.
    /// </summary>
    public class EgsLogBackuper : Backuper
    {
        private EgsLogProxy _egsLogProxy = null;
        public EgsLogBackuper(string overdueTime, string ownerId) : base(overdueTime, ownerId)
        {
            _egsLogProxy = new EgsLogProxy(ownerId);
        }
        /// <summary>
        /// DateTime.Parse throws on an unreadable OverdueTime, and in that case neither export nor
        /// deletion happens.
        /// </summary>
        public override void Backup()
        {
            //获取过期的EGS日志
            string matchDate = DateTime.Parse(OverdueTime).ToString("yyyy/MM/dd HH:mm:ss");
            // Every MAC in the logs is archived, also one whose device has since been removed.
            List<EgsLogEntity> logs = _egsLogProxy.GetLogs();
            if (logs != null && logs.Count > 0)
            {
                // Distinct keeps one archive file per MAC, even when that MAC has many log
                // entries.
                foreach(string mac in logs.Select(l => l.Mac).Distinct())
                {
                    List<EgsLogEntity> temps = GetBackupEgsLog(mac, matchDate);
                    // A MAC whose logs are all newer than the cutoff returns an empty list, so no
                    // file is written for it.
                    if (temps != null && temps.Count > 0)
                    {
                        string archiveFile = GetArchiveFileName(EgsLogEntity.CollectionName,mac);
                        SaveToFile(GetDataTable(temps), archiveFile);
                    }
                }
            }
            //删除过期的EGS日志
            _egsLogProxy.RemoveOverdueData<EgsLogEntity>(matchDate);
        }

        /// <summary>
        /// Pages from index 0 and stops at the first page that doesn't hold exactly 100 entries;
        /// for example, 250 overdue logs take pages of 100, 100 and 50.
        /// </summary>
        private List<EgsLogEntity> GetBackupEgsLog(string mac, string overdueTime)
        {
            int pageIndex = 0;
            List<EgsLogEntity> tempList = null;
            List<EgsLogEntity> egsLogList = new List<EgsLogEntity>();
            do
            {
                tempList = _egsLogProxy.GetOverdueEgsLogs(mac, pageIndex, string.Empty, overdueTime);
                if (tempList != null && tempList.Count > 0)
                    egsLogList.AddRange(tempList);
                pageIndex++;
            } while (tempList != null && tempList.Count == 100);
            return egsLogList;
        }

        /// <summary>
        /// Every column is typed string.
        /// </summary>
        private DataTable GetDataTable(List<EgsLogEntity> egsLogList)
        {
            if (egsLogList == null)
                return null;
            DataTable dataTable = new DataTable();
            string Mac = "Mac";
            string Result = "Result";
            string Operater = "Operater";
            string CreateTime = "CreateTime";
            string CardNumber= "CardNumber";
            string CardIndex = "CardIndex";
            string AccessType = "AccessType";

            string[] cols = new string[] {Mac,Result,Operater,CreateTime,CardNumber,CardIndex,AccessType};
            foreach (string funcCode in cols)
            {
                dataTable.Columns.Add(funcCode, typeof(string));
            }
            foreach (EgsLogEntity egsLog in egsLogList)
            {
                DataRow row = dataTable.NewRow();
                row[Mac] = egsLog.Mac;
                row[Result] = egsLog.Result;
                // The column is named Operater but is filled from the Operator property.
                row[Operater] = egsLog.Operator;
                row[CreateTime] = egsLog.CreateTime;
                row[CardNumber] = egsLog.CardNumber;
                row[CardIndex] = egsLog.CardIdx;
                row[AccessType] = egsLog.AccessType;
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
