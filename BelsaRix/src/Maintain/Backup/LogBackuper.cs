/*
 * Exports an account's overdue logs to an archive file and then calls RemoveOverdueData on
 * LogProxy. Logs are gathered page by page and passed through OperateRecorder.ParseLogList with
 * the owner's last language. They are then copied into five string columns and saved through the
 * base Backuper's GetArchiveFileName and SaveToFile.
 */
using System;
using System.Collections.Generic;
using System.Data;

using MiraLin.Entity.Log;

namespace BelsaRix.Maintain.Backup
{
    public class LogBackuper : Backuper
    {
        private LogProxy _logProxy = null;
        public LogBackuper(string overdueTime, string ownerId)
            : base(overdueTime, ownerId)
        {
            _logProxy = new LogProxy(ownerId);
        }

        public override void Backup()
        {
            List<LogEntity> logList = GetBackupLog();
            if (logList != null && logList.Count > 0)
            {
                string archiveFileName = GetArchiveFileName(LogEntity.CollectionName, "");
                SaveToFile(GetDataTable(logList), archiveFileName);
            } 
            // This runs whether or not any logs were fetched or archived. It filters by the
            // OverdueTime cutoff rather than by the ids that were just exported.
            _logProxy.RemoveOverdueData<LogEntity>(OverdueTime);
        }

        private List<LogEntity> GetBackupLog()
        {
            int pageIndex = 0;
            List<LogEntity> logList = null;
            List<LogEntity> allLogList = new List<LogEntity>();
            do
            {
                logList = _logProxy.GetOverdueLogs(pageIndex, string.Empty, OverdueTime);
                if (logList != null && logList.Count > 0)
                    allLogList.AddRange(logList);
                pageIndex++;
            } while (logList != null && logList.Count == 100);
            return allLogList;
        }

        private DataTable GetDataTable(List<LogEntity> logList)
        {
            if (logList == null)
                return null;

            DataTable dataTable = new DataTable();

            string userCol = "User";
            string actionCol = "Action";
            string remarkCol = "Remark";
            string argsCol = "Arguments";
            string timeCol = "CreateTime";

            string[] colArr = new string[] { userCol, actionCol, remarkCol, argsCol, timeCol }; 
            foreach (string col in colArr)
            {
                dataTable.Columns.Add(col, typeof(string));
            }
            
            MiraLin.Entity.Account.AccountProxy accountProxy = new MiraLin.Entity.Account.AccountProxy();
            MiraLin.Entity.Account.AccountEntity account = accountProxy.GetAccountById(OwnerId);
            // ParseLogList runs over the whole list before any field is copied into a row. A
            // missing account makes account null, so a null language is passed.
            Modules.Log.OperateRecorder.ParseLogList(logList, account?.LastLang);

            foreach (LogEntity log in logList)
            {
                DataRow row = dataTable.NewRow();
                row[userCol] = log.User;
                row[actionCol] = log.Action;
                row[remarkCol] = log.Remark;
                row[argsCol] = log.Arguments;
                row[timeCol] = log.CreateTime;
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
