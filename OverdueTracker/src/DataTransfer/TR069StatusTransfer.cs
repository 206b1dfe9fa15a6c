/*
 * Archives and then purges one day's TR069Status records for one owner. StartTransfer pages
 * through the proxy for records in the one-day window ending at OverdueDay. It writes them to an
 * archive file as a string-column DataTable, and deletes them by IdString only if that save
 * succeeds. OverdueDay, OwnerId, GetArchiveFileName and SaveToFile come from the base class.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Data;
using OverdueTracker.Logger;
using MiraLin.Entity.Acs;

namespace OverdueTracker.DataTransfer
{
    class TR069StatusTransfer : ATransfer
    { 
        /// <summary>
        /// Both the source of the overdue pages and the target of the deletes; created once in the
        /// constructor.
        /// </summary>
        private TR069StatusProxy _tr069StatusProxy = null;

        public TR069StatusTransfer(string today, string ownerId):
            base(today, ownerId)
        {
            Type = TR069StatusEntity.CollectionName;
            _tr069StatusProxy = new TR069StatusProxy();
        }

        public override void StartTransfer()
        {
            base.StartTransfer();

            Logger.Logger.Trace("TransferLog", "geting overdue Tr069Status...");
            List<TR069StatusEntity> overdueTaskStatusList = GetOverdueTr069Status();

            if (overdueTaskStatusList != null && overdueTaskStatusList.Count > 0)
            {
                Logger.Logger.Trace("TransferLog", "archiving overdue Tr069Status...");
                // An archive that fails or has nothing to write returns here before any delete, so
                // records are removed only after their copy was saved.
                if (!Archive(overdueTaskStatusList)) return;
                List<string> keyList = new List<string>();
                foreach (TR069StatusEntity e in overdueTaskStatusList)
                {
                    // Deletion is keyed by IdString, not by the Key column written to the archive.
                    keyList.Add(e.IdString);
                }
                if (keyList.Count > 0)
                    _tr069StatusProxy.DeleteStatuses(keyList);
            }else
                Logger.Logger.Trace("TransferLog", "there are no Tr069Status suitable");
        }

        private bool Archive(List<TR069StatusEntity> statusList)
        {
            if (statusList == null || statusList.Count == 0)
                return false;
            string fileName = GetArchiveFileName(TR069StatusEntity.CollectionName, "");
            // Success means SaveToFile returned non-null; the returned value is not otherwise
            // used.
            return SaveToFile(GetDataTable(statusList), fileName) != null;
        }

        /// <summary>
        /// Builds nine string columns in the order of columnArray, one row per entity. Key and
        /// CreateTime come from the entity, the rest from its nested Status. Null input yields
        /// null.
        /// </summary>
        private DataTable GetDataTable(List<TR069StatusEntity> statusList)
        {
            if (statusList == null)
                return null;
            DataTable dt = new DataTable();

            string key = "Key";
            string action = "Action";
            string type = "Type";
            string mac = "Mac";
            string statusCode = "StatusCode";
            string faultCode = "FaultCode";
            string faultString = "FaultString";
            string method = "Method";
            string createTime = "CreateTime";

            string[] columnArray = new string[] {
                key, action, type,
                mac, statusCode, faultCode, 
                faultString, method, createTime
            };

            foreach (string column in columnArray)
            {
                dt.Columns.Add(column, typeof(string));
            }

            foreach (var status in statusList)
            {
                DataRow row = dt.NewRow();
                row[key] = status.Key;
                row[action] = status.Status.Action;
                row[type] = status.Status.Type;
                row[mac] = status.Status.Mac;
                row[statusCode] = status.Status.StatusCode;
                row[faultCode] = status.Status.FaultCode;
                row[faultString] = status.Status.FaultString;
                row[method] = status.Status.Method;
                row[createTime] = status.CreateTime;

                dt.Rows.Add(row);
            }

            return dt;
        }

        private List<TR069StatusEntity> GetOverdueTr069Status()
        {
            int i = 0;
            List<TR069StatusEntity> aStatusList = null;
            List<TR069StatusEntity> statusList = new List<TR069StatusEntity>();
            
            Logger.Logger.Trace("TransferLog", "overdue time=" + OverdueDay);
            // The window runs from one day before OverdueDay up to OverdueDay. If OverdueDay
            // parses to midnight of some day, start is midnight of the previous day and end is
            // midnight of that day. A value that does not parse makes DateTime.Parse throw.
            DateTime dt = DateTime.Parse(OverdueDay);
            dt = dt.AddDays(-1);
            string startTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
            dt = DateTime.Parse(OverdueDay);
            string endTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
            // Pages count from 0, and only a page of exactly 100 entries asks for the next. For
            // example, 250 records give pages 0, 1 and 2 (100, 100, 50), and the short page 2 ends
            // the loop. The returned list is never null, only possibly empty.
            do
            {
                Logger.Logger.Trace("TransferLog", "page=" + i + "||overdue day, start time=" 
                    + startTime + ", end time=" + endTime);             
                aStatusList = _tr069StatusProxy.GetOverdueTr069Status(OwnerId, i, startTime, endTime);
                Logger.Logger.Trace("TransferLog", "get one page done");
                if (aStatusList != null && aStatusList.Count > 0)
                    statusList.AddRange(aStatusList);

                ++i;
            }
            while (aStatusList != null && aStatusList.Count == 100);

            return statusList;
        }
    }
}
