/*
 * Archives one owner's overdue trace logs to files, one per MAC address, and then has them
 * removed. Backup collects the distinct MACs from the logs the proxy returns, pages through each
 * MAC's overdue logs, turns them into a table of five text columns and hands it to the base
 * class's SaveToFile. The proxy is built once from the owner id and used for every read and for
 * the final removal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using MiraLin.Entity.Log;
using MiraLin.Entity.Device;
namespace BelsaRix.Maintain.Backup
{
    public class TraceLogBackuper : Backuper
    {
        private TraceLogProxy _traceLogProxy = null;
        public TraceLogBackuper(string overdueTime, string ownerId)
            : base(overdueTime, ownerId)
        {
            _traceLogProxy = new TraceLogProxy(ownerId);
        }

        public override void Backup()
        {
            // Every MAC in the logs is archived, also one whose device has since been removed.
            List<TraceLogEntity> logs = _traceLogProxy.GetLogs();
            if (logs != null && logs.Count > 0)
            {
                foreach (string mac in logs.Select(l => l.Mac).Distinct())
                {
                    List<TraceLogEntity> logList = GetBackupTraceLog(mac);
                    if (logList != null && logList.Count > 0)
                    {
                        string archiveFileName = GetArchiveFileName(TraceLogEntity.CollectionName, mac);
                        SaveToFile(GetDataTable(logList), archiveFileName);
                    }
                }
            }
            // This runs after the archive loop, so overdue rows are read out before removal, and
            // it also runs when no logs were found.
            _traceLogProxy.RemoveOverdueData<TraceLogEntity>(OverdueTime);
        }

        private List<TraceLogEntity> GetBackupTraceLog(string mac)
        {
            int pageIndex = 0;
            List<TraceLogEntity> logList = null;
            List<TraceLogEntity> allLogList = new List<TraceLogEntity>();
            do
            {
                // Pages are read until one returns fewer than 100 items or null. For example, 250
                // overdue logs come back as 100, 100 and 50, and the loop stops after the third
                // call. Exactly 200 logs take a third call that returns an empty page.
                logList = _traceLogProxy.GetOverdueTraceLogs(mac, pageIndex, string.Empty, OverdueTime);
                if (logList != null && logList.Count > 0)
                    allLogList.AddRange(logList);
                pageIndex++;
            } while (logList != null && logList.Count == 100);
            return allLogList;
        }

        private DataTable GetDataTable(List<TraceLogEntity> traceLogList)
        {
            // Backup only passes non-empty lists. An empty list would give a table with its
            // columns and no rows.
            if (traceLogList == null)
                return null;

            DataTable dataTable = new DataTable();
            
            string macCol = "Mac";
            string typeCol = "Type";
            string timeCol = "CreateTime";
            string remarkCol = "Remark";
            string devInfoCol = "DeviceInfo";
            string[] colArr = new string[] { macCol, typeCol, timeCol, remarkCol, devInfoCol };
            foreach (string col in colArr)
            {
                dataTable.Columns.Add(col, typeof(string));
            }

            foreach (TraceLogEntity log in traceLogList)
            {
                DataRow row = dataTable.NewRow();
                row[macCol] = log.Mac;
                // The enum's name is written rather than its number. Enum.GetName returns null for
                // a value the enum does not define.
                row[typeCol] = Enum.GetName(typeof(TraceLogType), log.Type);
                row[remarkCol] = log.Remark;
                row[timeCol] = log.CreateTime;
                row[devInfoCol] = log.DeviceInfo;
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
