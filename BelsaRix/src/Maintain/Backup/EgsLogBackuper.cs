using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;

namespace BelsaRix.Maintain.Backup
{
    /// <summary>
    /// Exports each of the owner's devices' overdue access logs to a separate Excel file per
    /// device, then deletes overdue logs.
    /// </summary>
    public class EgsLogBackuper : Backuper
    {
        private EgsLogProxy _egsLogProxy = null;
        public EgsLogBackuper(string overdueTime, string ownerId) : base(overdueTime, ownerId)
        {
            _egsLogProxy = new EgsLogProxy(ownerId);
        }
        public override void Backup()
        {
            //获取过期的EGS日志
            string matchDate = DateTime.Parse(OverdueTime).ToString("yyyy/MM/dd HH:mm:ss");
            DeviceProxy deviceProxy = new DeviceProxy();
            List<DeviceEntity> devList = deviceProxy.GetDevices(OwnerId);
            if (devList != null && devList.Count > 0)
            {
                foreach(DeviceEntity dev in devList)
                {
                    List<EgsLogEntity> temps = GetBackupEgsLog(dev.Mac, matchDate);
                    if (temps != null && temps.Count > 0)
                    {
                        string archiveFile = GetArchiveFileName(EgsLogEntity.CollectionName,dev.Mac);
                        SaveToFile(GetDataTable(temps), archiveFile);
                    }
                }
            }
            //删除过期的EGS日志
            _egsLogProxy.RemoveOverdueData<EgsLogEntity>(matchDate);
        }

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
