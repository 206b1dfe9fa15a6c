/*
 * Archives an account's overdue TR069 status records to a file, then hands the archived ids to
 * DeleteStatuses. It mirrors the task-status backuper but uses a fixed set of ten string columns
 * and no per-record parameter columns. Records are collected page by page, and the base Backuper
 * names and saves the archive before deletion.
 */
using System;
using System.Collections.Generic;
using System.Data;

using MiraLin.Entity.Acs;
namespace BelsaRix.Maintain.Backup
{
    public class Tr069StatusBackuper : Backuper
    {
        private TR069StatusProxy _tr069StatusProxy = null;
        public Tr069StatusBackuper(string overdueTime, string ownerId) : base(overdueTime, ownerId)
        {
            // This proxy is built without the owner id, so each query passes OwnerId explicitly.
            _tr069StatusProxy = new TR069StatusProxy();
        }
        public override void Backup()
        {
            List<TR069StatusEntity> taskStatusList = GetBackupTr069Status();
            if (taskStatusList != null && taskStatusList.Count > 0)
            {
                string archiveFileName = GetArchiveFileName(TR069StatusEntity.CollectionName, "");
                SaveToFile(GetDataTable(taskStatusList), archiveFileName);

                // Only ids that were fetched and archived are passed on. Nothing is deleted when
                // the fetch found none.
                List<string> tr069IdList = new List<string>();
                foreach (TR069StatusEntity tr069 in taskStatusList)
                {
                    tr069IdList.Add(tr069.IdString);
                }
                if (tr069IdList.Count > 0)
                    _tr069StatusProxy.DeleteStatuses(tr069IdList);
            } 
        }

        private List<TR069StatusEntity> GetBackupTr069Status()
        {
            int pageIndex = 0;
            List<TR069StatusEntity> tr069StatusList = null;
            List<TR069StatusEntity> allTr069StatusList = new List<TR069StatusEntity>();
            do
            {
                // Pages are requested by index starting at 0. The loop stops after a null page or
                // a page whose size is not exactly 100, so 100 + 100 + 0 records take three calls.
                tr069StatusList = _tr069StatusProxy.GetOverdueTr069Status(OwnerId, pageIndex, string.Empty, OverdueTime);
                if (tr069StatusList != null && tr069StatusList.Count > 0)
                    allTr069StatusList.AddRange(tr069StatusList);
                pageIndex++;
            } while (tr069StatusList != null && tr069StatusList.Count == 100);
            return allTr069StatusList;
        }

        /// <summary>
        /// Builds one row per status in the fixed column order from Key to LastTime. A null list
        /// returns null, while an empty list returns the ten-column table with no rows.
        /// </summary>
        private DataTable GetDataTable(List<TR069StatusEntity> tr069StatusList)
        {
            if (tr069StatusList == null)
                return null;

            DataTable dataTable = new DataTable();

            string keyCol = "Key";
            string typeCol = "Type";
            string macCol = "Mac";
            string statusCodeCol = "StatusCode";
            string faultCodeCol = "FaultCode";
            string faultStringCol = "FaultString";
            string methodCol = "Method";
            string actionCol = "Action";
            string createTimeCol = "CreateTime";
            string lastTimeCol = "LastTime";
            string[] colArr = new string[] { keyCol, typeCol, macCol, statusCodeCol, faultCodeCol, faultStringCol, 
                methodCol, actionCol, createTimeCol, lastTimeCol };
            foreach (string col in colArr)
            {
                dataTable.Columns.Add(col, typeof(string));
            }

            foreach (TR069StatusEntity tr069Status in tr069StatusList)
            {
                DataRow row = dataTable.NewRow();
                row[keyCol] = tr069Status.Key;
                row[typeCol] = tr069Status.Status.Type;
                row[macCol] = tr069Status.Status.Mac;
                row[statusCodeCol] = tr069Status.Status.StatusCode;
                // FaultCode and LastTime pass through ToString before storage; the other values
                // are assigned to their string columns directly.
                row[faultCodeCol] = tr069Status.Status.FaultCode.ToString();
                row[faultStringCol] = tr069Status.Status.FaultString;
                row[methodCol] = tr069Status.Status.Method;
                row[actionCol] = tr069Status.Status.Action;
                row[createTimeCol] = tr069Status.CreateTime;
                row[lastTimeCol] = tr069Status.Status.LastTime.ToString();
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
