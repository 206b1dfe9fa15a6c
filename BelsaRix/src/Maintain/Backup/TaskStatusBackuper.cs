/*
 * Archives an account's overdue task statuses to a file, then hands the ids of exactly those
 * archived records to DeleteStatuses. GetBackupTaskStatus pages through TaskStatusProxy until a
 * short page. GetDataTable flattens each status into string columns, and the base Backuper names
 * and saves the archive. Unlike the log backuper, nothing is passed for deletion when no overdue
 * status is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using MiraLin.Entity.Acs;
namespace BelsaRix.Maintain.Backup
{
    public class TaskStatusBackuper : Backuper
    {
        private TaskStatusProxy _taskStatusProxy = null;
        public TaskStatusBackuper(string overdueTime, string ownerId)
            : base(overdueTime, ownerId)
        {
            // This proxy is built without the owner id, so every query passes OwnerId itself.
            _taskStatusProxy = new TaskStatusProxy();
        }
        public override void Backup()
        {
            List<TaskStatusEntity> taskStatusList = GetBackupTaskStatus();
            if (taskStatusList != null && taskStatusList.Count > 0)
            {
                string archiveFileName = GetArchiveFileName(TaskStatusEntity.CollectionName, "");
                SaveToFile(GetDataTable(taskStatusList), archiveFileName);

                // Only fetched and archived ids are collected, so records that became overdue
                // after the fetch are not touched by this run.
                List<string> taskStatusIdList = new List<string>();
                foreach (TaskStatusEntity taskStatus in taskStatusList)
                {
                    taskStatusIdList.Add(taskStatus.IdString);
                }
                if (taskStatusIdList.Count > 0)
                    _taskStatusProxy.DeleteStatuses(taskStatusIdList);
            }
        }

        private List<TaskStatusEntity> GetBackupTaskStatus()
        {
            int pageIndex = 0;
            List<TaskStatusEntity> taskStatusList = null;
            List<TaskStatusEntity> allTaskStatusList = new List<TaskStatusEntity>();
            do
            {
                taskStatusList = _taskStatusProxy.GetOverdueTaskStatus(OwnerId, pageIndex, string.Empty, OverdueTime);
                if (taskStatusList != null && taskStatusList.Count > 0)
                    allTaskStatusList.AddRange(taskStatusList);
                pageIndex++;
            } while (taskStatusList != null && taskStatusList.Count == 100);
            return allTaskStatusList;
        }

        /// <summary>
        /// Returns a table with eight fixed columns plus one Parameters.&lt;key&gt; column for each
        /// parameter key found in any status. A null list returns null; an empty list returns the
        /// bare table.
        /// </summary>
        private DataTable GetDataTable(List<TaskStatusEntity> taskStatusList)
        {
            if (taskStatusList == null)
                return null;

            DataTable dataTable = new DataTable();

            string keyCol = "Key";
            string taskMethodCol = "TaskMethod";
            string actionCol = "Action";
            string statusCodeCol = "StatusCode";
            string faultCodeCol = "FaultCode";
            string faultStringCol = "FaultString";
            string createTimeCol = "CreateTime";
            string lastTimeCol = "LastTime";
            string[] colArr = new string[] { keyCol, taskMethodCol, actionCol, statusCodeCol, faultCodeCol, faultStringCol, createTimeCol, lastTimeCol };
            foreach (string col in colArr)
            {
                dataTable.Columns.Add(col, typeof(string));
            }

            foreach (TaskStatusEntity taskStatus in taskStatusList)
            {
                DataRow row = dataTable.NewRow();
                row[keyCol] = taskStatus.Key;
                row[taskMethodCol] = taskStatus.Status.TaskMethod;
                row[actionCol] = taskStatus.Status.Action;
                row[statusCodeCol] = taskStatus.Status.StatusCode;
                row[faultCodeCol] = taskStatus.Status.FaultCode.ToString();
                row[faultStringCol] = taskStatus.Status.FaultString;
                row[createTimeCol] = taskStatus.CreateTime;
                row[lastTimeCol] = taskStatus.Status.LastTime.ToString();

                // Statuses without Parameters fill only the eight fixed columns.
                if (taskStatus.Status.Parameters != null)
                {
                    foreach (KeyValuePair<string, List<string>> kv in taskStatus.Status.Parameters)
                    {
                        // A key whose value list is null gets neither a column nor a cell.
                        if (kv.Value != null)
                        {
                            // A key first seen on a later status adds its column at that point,
                            // and rows already in the table hold DBNull there. For example, a key
                            // Port that appears only on the second status leaves the first row's
                            // Parameters.Port empty.
                            if (!dataTable.Columns.Contains("Parameters." + kv.Key))
                            {
                                dataTable.Columns.Add("Parameters." + kv.Key, typeof(string));
                            }
                            System.Text.StringBuilder valSb = new System.Text.StringBuilder();
                            foreach (string val in kv.Value)
                            {
                                // Values are joined with commas and the trailing comma is removed,
                                // so [a, b] becomes "a,b" and an empty list becomes an empty
                                // string.
                                valSb.Append(val).Append(",");
                            }
                            if (valSb.Length > 0)
                                valSb.Remove(valSb.Length - 1, 1);
                            row["Parameters." + kv.Key] = valSb.ToString();
                        }
                    }
                }
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
