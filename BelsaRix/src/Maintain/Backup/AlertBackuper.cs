/*
 * Archives overdue alert records for one owner and then deletes them from the store. Backup first
 * pulls every overdue alert, page by page, through the proxy built in the constructor. It turns
 * them into a table of string columns and hands that to the base class, which writes an .xls file.
 * Finally it asks the proxy to remove overdue data using the same OverdueTime.
 */
using BelsaRix.Modules.FileIO;
using MiraLin.Entity.Log;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;

namespace BelsaRix.Maintain.Backup
{
    public class AlertBackuper : Backuper
    {
        private AlertProxy _alertProxy = null;
        public AlertBackuper(string overdueTime, string ownerId) : base(overdueTime, ownerId)
        {
            _alertProxy = new AlertProxy(OwnerId);
        }
        /// <summary>
        /// 备份过期告警记录
        /// </summary>
        public override void Backup()
        {
            //获取过期告警记录 
            List<AlertEntity> alertList = GetBackupAlert();
            //保存告警记录到文件
            if (alertList != null && alertList.Count > 0)
            {
                // The file is written only when at least one alert came back, but the removal
                // below runs either way.
                string archiveFileName = GetArchiveFileName(AlertEntity.CollectionName);
                SaveToFile(GetDataTable(alertList), archiveFileName);
            }
            //删除过期的告警记录
            _alertProxy.RemoveOverdueData<AlertEntity>(OverdueTime);

        }
        /// <summary>
        /// Pages are requested from index 0 upward, and a page of exactly 100 means another may
        /// follow. For example, 250 overdue alerts come back as pages of 100, 100 and 50, and the
        /// loop stops after the third. A null page also ends the loop.
        /// </summary>
        private List<AlertEntity> GetBackupAlert()
        {
            int pageIndex = 0;
            List<AlertEntity> tempList = null;
            List<AlertEntity> alertList = new List<AlertEntity>();
            do
            {
                tempList = _alertProxy.GetOverdueAlerts(pageIndex, string.Empty, OverdueTime);
                if (tempList != null && tempList.Count > 0)
                    alertList.AddRange(tempList);
                pageIndex++;
            } while (tempList != null && tempList.Count == 100);
            return alertList;
        }
        /// <summary>
        /// Every column is typed string, so the DataTable stores the boolean, time and text values
        /// as strings. Type and Level are written as enum member names, and Enum.GetName gives null
        /// for a value with no named member.
        /// </summary>
        private DataTable GetDataTable(List<AlertEntity> alertList)
        {
            if (alertList == null)
                return null;
            DataTable dataTable = new DataTable();
            string Mac = "Mac";
            string IsClear = "IsClear";
            string Type = "Type";
            string Level = "Level";
            string CreateTime = "CreateTime";
            string Remark = "Remark";
            string UnbindTime = "UnbindTime";

            string[] cols = new string[] { Mac, IsClear, Type, Level, CreateTime, Remark, UnbindTime };
            foreach (string funcCode in cols)
            {
                dataTable.Columns.Add(funcCode, typeof(string));
            }
            foreach (AlertEntity alert in alertList)
            {
                DataRow row = dataTable.NewRow();
                row[Mac] = alert.Mac;
                row[IsClear] = alert.IsClear;
                row[Type] = Enum.GetName(typeof(WarnType), alert.Type);
                row[Level] = Enum.GetName(typeof(AlertLevel), alert.Level);
                row[CreateTime] = alert.CreateTime;
                row[Remark] = alert.Remark;
                row[UnbindTime] = alert.UnbindTime;
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }
    }
}
