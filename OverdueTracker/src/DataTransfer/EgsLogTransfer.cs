/*
 * For each of the owner's devices, this fetches the access-control log entries for the day before
 * OverdueDay, page by page, and writes them to one archive file per device through a DataTable. It
 * then deletes exactly those entries by id. The single _egsLogProxy does both the reads and the
 * deletes, so both are scoped to the same OwnerId. Within StartTransfer the order is
 * base.StartTransfer, then fetch, archive and delete for each device in turn.
 */
using System;
using System.Collections.Generic;

using System.Data;

using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;


using OverdueTracker.Utils;
using OverdueTracker.Logger;

using MiraLin.Entity.Account;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;

namespace OverdueTracker.DataTransfer
{
    /// <summary>
    /// Same flow as TraceLogTransfer, for access-control (egs) entries: fetch the previous day per
    /// device, archive, then delete.
    /// </summary>
    class EgsLogTransfer : ATransfer
    {
        /// <summary>
        /// Built in the constructor from OwnerId and reused for every page query and every delete
        /// in this transfer.
        /// </summary>
        private EgsLogProxy _egsLogProxy = null;

        public EgsLogTransfer(string today, string ownerId)
            : base(today, ownerId)
        {
            this.Type = EgsLogEntity.CollectionName;

            _egsLogProxy = new EgsLogProxy(OwnerId);
        }

        public override void StartTransfer()
        {
            base.StartTransfer();

            Logger.Logger.Trace("TransferLog", "geting overdue egs log...");

            Logger.Logger.Trace("TransferLog", "geting devices for " + OwnerId + "...");

            DeviceProxy deviceProxy = new DeviceProxy();
            // When this is null or empty, nothing is fetched, archived or deleted, and only the
            // trace below is written.
            List<DeviceEntity> deviceList = deviceProxy.GetDevices(OwnerId);

            if (deviceList != null
                && deviceList.Count > 0)
            {
                List<EgsLogEntity> egsLogList = null;

                List<string> idList = new List<string>();

                foreach (DeviceEntity device in deviceList)
                {
                    // GetOverdueEgsLog never returns null, so a device with no entries in the
                    // window gets an empty list and is skipped.
                    egsLogList = GetOverdueEgsLog(device.Mac);

                    if (egsLogList != null
                        && egsLogList.Count > 0)
                    {
                        Logger.Logger.Trace("TransferLog", "archiving overdue egs log for device[" + device.Mac + "]...");

                        // The delete below runs only after this call returns, so a failed save
                        // leaves the device's entries in the database.
                        if (!Archive(device.Mac, egsLogList)) continue;

                        // Shared across devices, so it is cleared before each device's ids are
                        // collected.
                        idList.Clear();

                        foreach (EgsLogEntity item in egsLogList)
                        {
                            idList.Add(item.IdString);
                        }

                        if (idList.Count > 0)
                            _egsLogProxy.DeleteLogs(idList);
                    }
                }
            }
            else
                Logger.Logger.Trace("TransferLog", "there are no devices suitable");
        }

        private bool Archive(string mac, List<EgsLogEntity> egsLogList)
        {
            // This repeats the caller's check; returning false makes the caller skip the delete
            // for this device.
            if (egsLogList == null
                || egsLogList.Count == 0)
                return false;

            string path = GetArchiveFileName(EgsLogEntity.CollectionName, mac);

            // A null from SaveToFile counts as failure, so the caller continues to the next device
            // without deleting.
            return SaveToFile(GetDataTable(egsLogList), path) != null;
        }

        private DataTable GetDataTable(List<EgsLogEntity> egsLogList)
        {
            if (egsLogList == null)
                return null;

            // Every column is declared as string, and the order of the titles array sets the
            // column order in the archive.
            DataTable dataTable = new DataTable();
            
            string Title_Mac        = "Mac";
            string Title_Result     = "Result";
            // The header text is spelled "Operater" while the value comes from item.Operator;
            // changing the header changes the archive's columns.
            string Title_Operater   = "Operater";
            string Title_CreateTime = "CreateTime";
            string Title_CardNumber = "CardNumber";
            string Title_CardIndex  = "CardIndex";
            string Title_AccessType = "AccessType";
 
            string[] titles = new string[] {Title_Mac ,Title_Result ,Title_Operater ,Title_CreateTime ,Title_CardNumber ,Title_CardIndex ,Title_AccessType};

            foreach (string title in titles)
            {
                dataTable.Columns.Add(title ,typeof(string));
            }

            foreach (EgsLogEntity item in egsLogList)
            {
                DataRow row = dataTable.NewRow();

                row[Title_Mac] = item.Mac;
                row[Title_Result] = item.Result;
                row[Title_Operater] = item.Operator;
                row[Title_CreateTime] = item.CreateTime;
                row[Title_CardNumber] = item.CardNumber;
                row[Title_CardIndex] = item.CardIdx;
                row[Title_AccessType] = item.AccessType;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Same paging as the trace log: stops on a null page or one with fewer than 100 entries.
        /// These time strings use slashes rather than dashes.
        /// </summary>
        private List<EgsLogEntity> GetOverdueEgsLog(string mac)
        {
            // Pages are numbered from 0, so the first query asks for page 0.
            int page = 0;

            // Window is midnight the day before OverdueDay up to midnight of OverdueDay.
            DateTime date = DateTime.Parse(OverdueDay);
            date = date.AddDays(-1);
            // With no time of day in OverdueDay, both ends format as 00:00:00; any time part it
            // has is kept on both ends.
            string startTime = date.ToString("yyyy/MM/dd HH:mm:ss"); ;
            date = DateTime.Parse(OverdueDay);
            string endTime = date.ToString("yyyy/MM/dd HH:mm:ss"); ;

            List<EgsLogEntity> egsLogList = null;
            List<EgsLogEntity> result = new List<EgsLogEntity>();

            Logger.Logger.Trace("TransferLog", "overdue day=" + this.OverdueDay);

            do
            {
                Logger.Logger.Trace("TransferLog", "page=" + page + "||overdue day, start time=" + startTime + ", end time=" + endTime);

                // The same start and end strings are sent for every page; only the page number
                // changes.
                egsLogList = _egsLogProxy.GetOverdueEgsLogs(mac ,page ,startTime ,endTime);

                Logger.Logger.Trace("TransferLog", "get one page done");

                if (egsLogList != null
                    && egsLogList.Count > 0)
                {
                    result.AddRange(egsLogList);
                }

                // The page advances even after an empty page, but the loop then ends because the
                // count is not 100.
                ++page;

            } while (egsLogList != null && egsLogList.Count == 100);

            // This is never null; it is empty when the first page is null or empty.
            return result;
        }
    }
}
