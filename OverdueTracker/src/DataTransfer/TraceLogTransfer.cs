/*
 * Moves one owner's trace logs from the day before the overdue day out of live storage and into
 * archive files. For each of the owner's devices it reads that day's logs page by page and writes
 * them to a file as a string-only table. It deletes the logs by id only when that file was
 * written. Archiving and deleting are done device by device, so a failure on one device leaves the
 * others unaffected.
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
    class TraceLogTransfer : ATransfer
    {
        /// <summary>
        /// Scoped to the owner given to the constructor; used for both reading and deleting logs,
        /// so both only ever touch that owner's logs.
        /// </summary>
        private TraceLogProxy _traceLogProxy = null;

        public TraceLogTransfer(string today ,string ownerId)
            : base(today ,ownerId)
        {
            this.Type = TraceLogEntity.CollectionName;

            _traceLogProxy = new TraceLogProxy(OwnerId);
        }

        public override void StartTransfer()
        {
            base.StartTransfer();

            Logger.Logger.Trace("TransferLog", "geting overdue trace log...");

            Logger.Logger.Trace("TransferLog", "geting devices for " + OwnerId + "...");

            DeviceProxy deviceProxy = new DeviceProxy();
            List<DeviceEntity> deviceList = deviceProxy.GetDevices(OwnerId);

            if (deviceList != null
                && deviceList.Count > 0)
            {
                List<TraceLogEntity> traceLogList = null;

                List<string> idList = new List<string>();

                foreach (DeviceEntity device in deviceList)
                {
                    // Collects every page for this device, so a device with many logs is held in
                    // memory in full before anything is written.
                    traceLogList = GetOverdueTraceLog(device.Mac);

                    if (traceLogList != null
                        && traceLogList.Count > 0)
                    {
                        Logger.Logger.Trace("TransferLog", "archiving overdue trace log for device[" + device.Mac + "]...");

                        // A failed or empty archive skips the delete, so logs are only ever
                        // removed after a file was saved for them.
                        if (!Archive(device.Mac ,traceLogList)) continue;

                        // The id list is shared across devices, so it must be cleared here or the
                        // previous device's ids would be deleted again.
                        idList.Clear();

                        foreach (TraceLogEntity item in traceLogList)
                        {
                            idList.Add(item.IdString);
                        }

                        if (idList.Count > 0)
                            _traceLogProxy.DeleteLogs(idList);
                    }
                }
            }
            else
                Logger.Logger.Trace("TransferLog", "there are no devices suitable");
            
        }

        private bool Archive(string mac ,List<TraceLogEntity> traceLogList)
        {
            if (traceLogList == null
                || traceLogList.Count == 0)
                return false;

            string path = GetArchiveFileName(TraceLogEntity.CollectionName, mac);

            // SaveToFile is treated as successful when it returns anything non-null.
            return SaveToFile(GetDataTable(traceLogList), path) != null;
        }

        private DataTable GetDataTable(List<TraceLogEntity> traceLogList)
        {
            if (traceLogList == null)
                return null;

            DataTable dataTable = new DataTable();

            string Title_Mac        = "Mac";
            string Title_Type       = "Type";
            string Title_CreateTime = "CreateTime";
            string Title_Remark     = "Remark";
            string Title_DeviceInfo = "DeviceInfo";

            // Gives the file's column order; rows below are filled by column name, so the order of
            // the assignments does not matter.
            string[] titles = new string[] {Title_Mac ,Title_Type ,Title_CreateTime ,Title_Remark ,Title_DeviceInfo};

            foreach (string title in titles)
            {
                dataTable.Columns.Add(title, typeof(string));
            }

            foreach (TraceLogEntity item in traceLogList)
            {
                DataRow row = dataTable.NewRow();

                row[Title_Mac] = item.Mac;
                // Stores the enum member name rather than its number; a value with no matching
                // member yields null.
                row[Title_Type] = Enum.GetName(typeof(TraceLogType), item.Type);
                row[Title_Remark] = item.Remark;
                row[Title_CreateTime] = item.CreateTime;
                row[Title_DeviceInfo] = item.DeviceInfo;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        private List<TraceLogEntity> GetOverdueTraceLog(string mac)
        {
            int page = 0;

            List<TraceLogEntity> traceLogList = null;
            List<TraceLogEntity> result = new List<TraceLogEntity>();

            Logger.Logger.Trace("TransferLog", "overdue time=" + OverdueDay);

            string startTime ,endTime;

            // The window runs from OverdueDay minus one day up to OverdueDay, e.g. if OverdueDay
            // is midnight of day D, startTime is midnight of D-1 and endTime midnight of D.
            DateTime time = DateTime.Parse(OverdueDay);
            time = time.AddDays(-1);
            startTime = time.ToString("yyyy-MM-dd HH:mm:ss");

            time = DateTime.Parse(OverdueDay); ;
            endTime = time.ToString("yyyy-MM-dd HH:mm:ss");

            do
            {
                Logger.Logger.Trace("TransferLog", "page=" + page + "||overdue day, start time=" + startTime + ", end time=" + endTime);

                traceLogList = _traceLogProxy.GetOverdueTraceLogs(mac ,page ,startTime ,endTime);

                Logger.Logger.Trace("TransferLog", "get one page done");

                if (traceLogList != null
                && traceLogList.Count > 0)
                {
                    result.AddRange(traceLogList);
                }

                // Pages count from 0 and the loop goes on while a page comes back with exactly 100
                // items, e.g. 250 logs give 100, 100 and 50, stopping after page 2. With exactly
                // 200, a third request returns fewer than 100 and ends the loop.
                ++page;

            } while (traceLogList != null && traceLogList.Count == 100);

            return result;
        }
    }
}
