/*
 * Adds device location text to pending tasks and logs, lists devices that raised alerts, and moves
 * devices from one owner to another. The Bind methods load every device of the owner of the first
 * list item and match items to devices by MAC. TransferDevices runs private helpers in a fixed
 * order. First, CPE, alert, entrance log and trace log records are re-homed under the new owner.
 * Then the MACs are stripped from the old owner's DOC, AOD, DOA, user and provision data. Finally,
 * the static TransferEvent is raised.
 */
using MiraLin.Entity.Acs;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity.Log;
using MiraLin.Entity.User;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiraLin.Utils
{
    public class DeviceUtils
    {
        /// <summary>
        /// Handlers receive both owner ids and the MACs of the transferred devices. The event is
        /// static, so every handler sees transfers from every DeviceUtils instance.
        /// </summary>
        public delegate void TransferEventHandler(string oldOwnerId, string newOwnerId, List<string> deviceList);
        public static event TransferEventHandler TransferEvent;

        private DeviceProxy _devProxy = null;
        private CpeProxy _cpeProxy = null;
        private DOAProxy _doaProxy = null;
        private DOCProxy _docProxy = null;

        public DeviceUtils()
        {
            _devProxy = new DeviceProxy();
            _cpeProxy = new CpeProxy();
            _doaProxy = new DOAProxy();
            _docProxy = new DOCProxy();
        }

        #region UpdatePositionInfo
        /// <summary>
        /// Fetches devices only for the OwnerId of the first task, so tasks of any other owner find
        /// no match. Devices whose three positions are all null are skipped. Otherwise the
        /// positions are joined, and a null part adds nothing: "B1", null, "R2" gives "B1R2". When
        /// several devices share a MAC, the last one processed wins. Tasks with no matching device
        /// keep their old info.
        /// </summary>
        public void BindPendingTaskDeviceInfo(List<CardPendingTaskEntity> pendingTaskList)
        {
            if (pendingTaskList == null || pendingTaskList.Count == 0)
                return;
            List<DeviceEntity> deviceList = _devProxy.GetDevices(pendingTaskList[0].OwnerId);
            if (deviceList != null && deviceList.Count > 0)
            {
                foreach (DeviceEntity device in deviceList)
                {
                    if (device.Position1 == null && device.Position2 == null && device.Position3 == null)
                        continue;
                    foreach (CardPendingTaskEntity pendingTask in pendingTaskList)
                    {
                        if (pendingTask.Mac == device.Mac)
                            pendingTask.SetDeviceInfo(device.Position1 + device.Position2 +device.Position3);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same matching as BindPendingTaskDeviceInfo, applied to entrance logs: the owner
        /// comes from the first log, and the position text is joined from the three parts.
        /// </summary>
        public void BindEgsLogDeviceInfo(List<EgsLogEntity> egsLogList)
        {
            if (egsLogList == null || egsLogList.Count == 0)
                return;
            List<DeviceEntity> deviceList = _devProxy.GetDevices(egsLogList[0].OwnerId);
            if (deviceList != null && deviceList.Count > 0)
            {
                foreach (DeviceEntity device in deviceList)
                {
                    if (device.Position1 == null && device.Position2 == null && device.Position3 == null)
                        continue;
                    foreach (EgsLogEntity egsLog in egsLogList)
                    {
                        if (egsLog.Mac == device.Mac)
                            egsLog.SetDeviceInfo(device.Position1 + device.Position2 + device.Position3);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same matching again for trace logs; the first log's OwnerId decides which
        /// devices are loaded.
        /// </summary>
        public void BindTraceLogDeviceInfo(List<TraceLogEntity> logList)
        {
            if (logList == null || logList.Count == 0)
                return;
            List<DeviceEntity> deviceList = _devProxy.GetDevices(logList[0].OwnerId);
            if (deviceList != null && deviceList.Count > 0)
            {
                foreach (DeviceEntity device in deviceList)
                {
                    if (device.Position1 == null && device.Position2 == null && device.Position3 == null)
                        continue;
                    foreach (TraceLogEntity traceLog in logList)
                    {
                        if (traceLog.Mac == device.Mac)
                            traceLog.SetDeviceInfo(device.Position1 + device.Position2 + device.Position3);
                    }
                }
            }
        }
        #endregion

        #region Monitor
        /// <summary>
        /// Reads a single page of the owner's alerts and collects their distinct non-blank MACs in
        /// first-seen order. Each MAC is then looked up with its own proxy call; alerts on A,
        /// blank, A, B yield lookups for A and B only. Returns null for a blank owner, no alerts,
        /// or no usable MAC. Returns a possibly empty list when MACs exist but no device is found.
        /// </summary>
        public List<DeviceEntity> GetRingingDevices(int page, int limit, string ownerId)
        {
            if (ownerId == null || ownerId.Trim().Length == 0)
                return null;
            AlertProxy alert = new AlertProxy(ownerId);
            List<AlertEntity> alerts = alert.GetAlertsByPage(page, limit);
            if (alerts != null && alerts.Count > 0)
            {
                List<string> macs = new List<string>();
                foreach (AlertEntity alertLog in alerts)
                {
                    if (alertLog.Mac == null || alertLog.Mac.Trim().Length == 0)
                        continue;
                    if (macs.Count > 0 && macs.Contains(alertLog.Mac))
                        continue;
                    macs.Add(alertLog.Mac);
                }
                if (macs.Count > 0)
                {
                    List<DeviceEntity> deviceList = new List<DeviceEntity>();
                    foreach (string mac in macs)
                    {
                        DeviceEntity device = _devProxy.GetDeviceByMac(mac);
                        if (device != null)
                            deviceList.Add(device);
                    }
                    return deviceList;
                }
            }
            return null;
        }
        #endregion

        #region Transfer
        /// <summary>
        /// Does nothing unless the list is non-empty and both owner ids are non-blank. Binded is
        /// cleared only on the passed entities in memory. Record transfers run before the unbind
        /// steps. TransferEvent fires last, only when transferDevices is true and a handler is
        /// attached, and handlers get a separate copy of the MAC list.
        /// </summary>
        public void TransferDevices(List<DeviceEntity> deviceList, string oldOwnerId, string newOwnerId, bool transferDevices = true)
        {
            if (deviceList == null || deviceList.Count == 0)
                return;
            if (oldOwnerId == null || oldOwnerId.Trim() == string.Empty || newOwnerId == null || newOwnerId.Trim() == string.Empty)
                return;
            List<string> macs = new List<string>();
            foreach (DeviceEntity dev in deviceList)
            {
                dev.Binded = false;
                macs.Add(dev.Mac);
            }
            TransferCpe(macs, newOwnerId);
            TransferAlert(macs, oldOwnerId, newOwnerId);
            TransferEgsLog(macs, oldOwnerId, newOwnerId);
            TransferTraceLog(macs, oldOwnerId, newOwnerId);
            UnbindDOC(macs);
            UnbindAOD(macs, oldOwnerId);
            UnbindDOA(macs, oldOwnerId);
            UnbindUser(macs, oldOwnerId);
            UnbindProvision(macs, oldOwnerId);
            if (transferDevices)
            {
                if (TransferEvent != null)
                    TransferEvent(oldOwnerId, newOwnerId, macs.ToList<string>());
            }
        }

        /// <summary>
        /// Looks up each CPE by MAC without owner scoping and sets the new owner. All found CPEs
        /// are saved in one batch call, and nothing is written if none exist.
        /// </summary>
        private void TransferCpe(List<string> macs, string ownerId)
        {
            List<CpeEntity> relaseCpeList = new List<CpeEntity>();
            foreach (string mac in macs)
            {
                CpeEntity cpe = _cpeProxy.GetCpe(mac);
                if (cpe == null)
                    continue;
                cpe.OwnerId = ownerId;
                relaseCpeList.Add(cpe);
            }
            if (relaseCpeList.Count != 0)
                _cpeProxy.UpdateCpes(relaseCpeList);
        }

        /// <summary>
        /// Gathers each MAC's alerts from the old owner's store and deletes them there by id. It
        /// then inserts the same objects, now carrying the new OwnerId, through a proxy for the new
        /// owner. Returns without writing when no alerts match.
        /// </summary>
        private void TransferAlert(List<string> macs, string oldOwnerId, string newOwnerId)
        {
            List<string> alertIds = new List<string>();
            List<AlertEntity> alerts = new List<AlertEntity>();
            AlertProxy oldAlertProxy = new AlertProxy(oldOwnerId);
            foreach (string mac in macs)
            {
                List<AlertEntity> tmp = oldAlertProxy.GetAlertsByMac(mac);
                if (tmp != null)
                    alerts.AddRange(tmp);
            }
            if (alerts.Count == 0)
                return;
            foreach (AlertEntity alert in alerts)
            {
                alertIds.Add(alert.IdString);
                alert.OwnerId = newOwnerId;
            }
            oldAlertProxy.DeleteAlerts(alertIds);
            AlertProxy newAlertProxy = new AlertProxy(newOwnerId);
            newAlertProxy.AddAlerts(alerts);
        }

        /// <summary>
        /// Moves entrance logs the same way as alerts: collect them per MAC under the old owner,
        /// delete them by id, then re-add them under the new owner.
        /// </summary>
        private void TransferEgsLog(List<string> macs, string oldOwnerId, string newOwnerId)
        {
            List<string> logIds = new List<string>();
            List<EgsLogEntity> logs = new List<EgsLogEntity>();
            EgsLogProxy oldEgsLogProxy = new EgsLogProxy(oldOwnerId);
            foreach (string mac in macs)
            {
                List<EgsLogEntity> tmp = oldEgsLogProxy.GetLogsByMac(mac);
                if (tmp != null)
                    logs.AddRange(tmp);
            }
            if (logs.Count == 0)
                return;
            foreach (EgsLogEntity log in logs)
            {
                logIds.Add(log.IdString);
                log.OwnerId = newOwnerId;
            }
            oldEgsLogProxy.DeleteLogs(logIds);
            EgsLogProxy newEgsLogProxy = new EgsLogProxy(newOwnerId);
            newEgsLogProxy.AddLogs(logs);
        }

        /// <summary>
        /// Moves trace logs with the same collect, delete and re-add sequence used for alerts.
        /// </summary>
        private void TransferTraceLog(List<string> macs, string oldOwnerId, string newOwnerId)
        {
            List<string> logIds = new List<string>();
            List<TraceLogEntity> logs = new List<TraceLogEntity>();
            TraceLogProxy oldTraceLogProxy = new TraceLogProxy(oldOwnerId);
            foreach (string mac in macs)
            {
                List<TraceLogEntity> tmp = oldTraceLogProxy.GetLogsByMac(mac);
                if (tmp != null)
                    logs.AddRange(tmp);
            }
            if (logs.Count == 0)
                return;
            foreach (TraceLogEntity log in logs)
            {
                logIds.Add(log.IdString);
                log.OwnerId = newOwnerId;
            }
            oldTraceLogProxy.DeleteLogs(logIds);
            TraceLogProxy newEgsLogProxy = new TraceLogProxy(newOwnerId);
            newEgsLogProxy.AddLogs(logs);
        }

        /// <summary>
        /// Deletes the DOC records for each MAC through the shared proxy, which is constructed
        /// without an owner id.
        /// </summary>
        private void UnbindDOC(List<string> macs)
        {
            foreach (string mac in macs)
            {
                _docProxy.DeleteDOCsByMac(mac);
            }
        }

        /// <summary>
        /// Loads all of the old owner's AODs and removes each transferred MAC from their Macs
        /// lists. Only the AODs that changed are saved, in one batch. List.Remove drops only the
        /// first occurrence of a MAC.
        /// </summary>
        private void UnbindAOD(List<string> macs, string oldOwnerId)
        {
            AODProxy oldAODProxy = new AODProxy(oldOwnerId);
            List<AODEntity> aodList = oldAODProxy.GetAODs();
            if (aodList == null)
                return;
            List<AODEntity> relaseAODList = new List<AODEntity>();
            foreach (AODEntity aod in aodList)
            {
                if (aod.Macs == null)
                    continue;
                bool binded = false;
                foreach (string mac in macs)
                {
                    if (aod.Macs.Contains(mac))
                    {
                        if (aod.Macs.Remove(mac))
                            binded = true;
                    }
                }
                if (binded)
                    relaseAODList.Add(aod);
            }
            if (relaseAODList.Count > 0)
                oldAODProxy.UpdateAODs(relaseAODList);
        }

        /// <summary>
        /// Checks both the entrance and phone MAC lists of each DOA held by the old owner. A DOA is
        /// saved if a MAC was removed from either list.
        /// </summary>
        private void UnbindDOA(List<string> macs, string oldOwnerId)
        {
            List<DOAEntity> doaList = _doaProxy.GetDOAByUser(oldOwnerId);
            if (doaList == null || doaList.Count == 0)
                return;
            List<DOAEntity> relaseDOAList = new List<DOAEntity>();
            foreach (DOAEntity doa in doaList)
            {
                bool binded = false;
                foreach (string mac in macs)
                {
                    if (doa.EgsMacList != null && doa.EgsMacList.Contains(mac))
                    {
                        if (doa.EgsMacList.Remove(mac))
                            binded = true;
                    }
                    if (doa.PhoneMacList != null && doa.PhoneMacList.Contains(mac))
                    {
                        if (doa.PhoneMacList.Remove(mac))
                            binded = true;
                    }
                }
                if (binded)
                    relaseDOAList.Add(doa);
            }
            if (relaseDOAList.Count > 0)
                _doaProxy.UpdateDOAs(relaseDOAList);
        }

        /// <summary>
        /// Performs the same removal over users' entrance and phone MAC lists, but each changed
        /// user is saved with its own update call.
        /// </summary>
        private void UnbindUser(List<string> macs, string oldOwnerId)
        {
            UserProxy oldUserProxy = new UserProxy(oldOwnerId);
            List<UserEntity> userList = oldUserProxy.GetUsers();
            if (userList == null || userList.Count == 0)
                return;
            List<UserEntity> relaseUserList = new List<UserEntity>();
            foreach (UserEntity user in userList)
            {
                bool binded = false;
                foreach (string mac in macs)
                {
                    if (user.EgsMacList != null && user.EgsMacList.Contains(mac))
                    {
                        if (user.EgsMacList.Remove(mac))
                            binded = true;
                    }
                    if (user.PhoneMacList != null && user.PhoneMacList.Contains(mac))
                    {
                        if (user.PhoneMacList.Remove(mac))
                            binded = true;
                    }
                }
                if (binded)
                    relaseUserList.Add(user);
            }
            if (relaseUserList.Count == 0)
                return;
            foreach (UserEntity user in relaseUserList)
            {
                oldUserProxy.UpdateUser(user);
            }
        }

        /// <summary>
        /// Deletes the old owner's provisioning entries, one call per MAC.
        /// </summary>
        private void UnbindProvision(List<string> macs, string oldOwnerId)
        {
            MiraLin.Entity.Provision.ProvisionProxy provProxy = new MiraLin.Entity.Provision.ProvisionProxy(oldOwnerId);
            foreach (string mac in macs)
            {
                provProxy.DeleteProvisionsByMac(mac);
            }
        }
        #endregion
    }
}
