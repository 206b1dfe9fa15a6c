/*
 * Archives and then purges one day's TaskStatus records for one owner. StartTransfer collects
 * every page the proxy returns for the one-day window ending at OverdueDay and saves them to an
 * archive file through the base class helpers. It then deletes them by IdString, but only if the
 * save reported success. Each record's parameter dictionary is flattened into one text column by
 * ParamDict2String before the table is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Data;
using OverdueTracker.Logger;
using MiraLin.Entity.Acs;

namespace OverdueTracker.DataTransfer
{
    class TaskStatusTransfer : ATransfer
    {
        /// <summary>
        /// Both the source of the overdue pages and the target of the deletes; created once in the
        /// constructor.
        /// </summary>
        private TaskStatusProxy _taskStatusProxy = null;

        public TaskStatusTransfer(string today, string ownerId):
            base(today, ownerId)
        {
            Type = TaskStatusEntity.CollectionName;
            _taskStatusProxy = new TaskStatusProxy();
        }

        public override void StartTransfer()
        {
            base.StartTransfer();

            Logger.Logger.Trace("TransferLog", "geting overdue TaskStatus...");
            List<TaskStatusEntity> overdueTaskStatusList = GetOverdueTaskStatus();

            if (overdueTaskStatusList != null && overdueTaskStatusList.Count > 0)
            {
                Logger.Logger.Trace("TransferLog", "archiving overdue TaskStatus...");
                // A failed or empty archive returns before the delete, so no record is removed
                // without a saved copy.
                if (!Archive(overdueTaskStatusList)) return;
                List<string> keyList = new List<string>();
                foreach (TaskStatusEntity e in overdueTaskStatusList)
                {
                    // Deletion uses IdString, which is separate from the Key column written to the
                    // archive.
                    keyList.Add(e.IdString);
                }
                if (keyList.Count > 0)
                    _taskStatusProxy.DeleteStatuses(keyList);   
            }else
                Logger.Logger.Trace("TransferLog", "there are no TaskStatus suitable");
        }

        private bool Archive(List<TaskStatusEntity> statusList)
        {
            if (statusList == null || statusList.Count == 0)
                return false;
            string fileName = GetArchiveFileName(TaskStatusEntity.CollectionName, "");
            // Only a null result from SaveToFile counts as failure.
            return SaveToFile(GetDataTable(statusList), fileName) != null;
        }

        /// <summary>
        /// Produces eight string columns in columnArray order, one row per entity. Key and
        /// CreateTime come from the entity, the rest from its nested Status. Null input returns
        /// null.
        /// </summary>
        private DataTable GetDataTable(List<TaskStatusEntity> statusList)
        {
            if (statusList == null)
                return null;
            DataTable dt = new DataTable();

            string key = "Key";
            string action = "Action";
            string taskMethod = "TaskMethod";
            string statusCode = "StatusCode";
            string faultCode = "FaultCode";
            string faultString = "FaultString";
            string parameters = "Parameters";
            string createTime = "CreateTime";

            string[] columnArray = new string[] {
                key, action, taskMethod,
                statusCode, faultCode, faultString,
                parameters, createTime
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
                row[taskMethod] = status.Status.TaskMethod;
                row[statusCode] = status.Status.StatusCode;
                row[faultCode] = status.Status.FaultCode;
                row[faultString] = status.Status.FaultString;
                // A null Parameters dictionary would make the foreach in ParamDict2String throw
                // here.
                row[parameters] = ParamDict2String(status.Status.Parameters);
                row[createTime] = status.CreateTime;

                dt.Rows.Add(row);
            }

            return dt;
        }

        private List<TaskStatusEntity> GetOverdueTaskStatus()
        {
            int i = 0;
            List<TaskStatusEntity> aTaskStatusList = null;
            List<TaskStatusEntity> taskStatusList = new List<TaskStatusEntity>();
                        
            Logger.Logger.Trace("TransferLog", "overdue time=" + OverdueDay);
            // The start is OverdueDay minus one day and the end is OverdueDay, both formatted as
            // yyyy-MM-dd HH:mm:ss. If OverdueDay parses to midnight of a day, the window covers
            // exactly the preceding day. Text that cannot be parsed throws.
            DateTime dt = DateTime.Parse(OverdueDay);
            dt = dt.AddDays(-1);
            string startTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
            dt = DateTime.Parse(OverdueDay);
            string endTime = dt.ToString("yyyy-MM-dd HH:mm:ss");
            // Starts at page 0 and continues only while a page holds exactly 100 entries. A
            // shorter, empty or null page stops it, so 100 records cost a second, empty request.
            // The result may be empty but is never null.
            do
            {
                Logger.Logger.Trace("TransferLog", "page=" + i + "||overdue day, start time=" 
                    + startTime + ", end time=" + endTime);               
                aTaskStatusList = _taskStatusProxy.GetOverdueTaskStatus(OwnerId, i, startTime, endTime);
                Logger.Logger.Trace("TransferLog", "get one page done");
                if (aTaskStatusList != null && aTaskStatusList.Count > 0)
                    taskStatusList.AddRange(aTaskStatusList);

                ++i;
            }
            while (aTaskStatusList != null && aTaskStatusList.Count == 100);

            return taskStatusList;
        }

        /// <summary>
        /// Writes each key followed by a colon and then each of its values followed by a comma, in
        /// dictionary enumeration order. No other separator is added between keys, so {a: [x, y],
        /// b: [z]} becomes "a:x,y,b:z,". A key with an empty list contributes only "key:". An empty
        /// dictionary gives an empty string.
        /// </summary>
        internal static string ParamDict2String(Dictionary<string, List<string>> paramDict)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> kvp in paramDict)
            {
                sb.Append(kvp.Key + ":");
                foreach (string k in kvp.Value)
                {
                    sb.Append(k + ",");
                }
            }
            return sb.ToString();
        }
    }
}
