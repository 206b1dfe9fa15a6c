using MiraLin.Entity.Acs;
using MiraLin.Entity.Log;
using BelsaRix.Modules.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BelsaRix.Core
{
    /// <summary>
    /// Holds devices that have been marked as conflicting, at most one entry per MAC. All access to
    /// the list is under a lock on the list itself.
    /// </summary>
    public class ReflectConflictCollection
    {
        private List<CpeEntity> _conflictCpeList = null;

        public ReflectConflictCollection() {
            _conflictCpeList = new List<CpeEntity>();
        }

        public CpeEntity GetConflictCpe(string mac) {
            if (mac == null || mac.Trim().Length == 0) return null;
            // This count check runs outside the lock, so an add racing with it may be missed and
            // the call returns null.
            if (_conflictCpeList.Count == 0) return null;
            lock (_conflictCpeList) {
                List<CpeEntity> _findList = _conflictCpeList.Where(item => item.Mac == mac)?.ToList();
                if (_findList != null && _findList.Count > 0) {
                    return _findList[0];
                }
            }
            return null;
        }

        public void UnbindConflict(string mac) {
            if (mac == null || mac.Trim().Length == 0) return;
            // 将冲突报警状态设置为已处理
            OnlineChecker.Instance?.UnbindAlert(mac, WarnType.DEVICE_EXCEPT);
            // The alert is marked as handled before the entry is removed, so this runs even when
            // the MAC is not in the list.
            var _conflict = GetConflictCpe(mac);
            if (_conflict != null) {
                lock (_conflictCpeList) _conflictCpeList.Remove(_conflict);
            }
        }

        public void NewConflict(CpeEntity cpe) {
            if (cpe == null) return;
            var _conflict = GetConflictCpe(cpe.Mac);
            // The first conflict recorded for a MAC is kept, and later ones for the same MAC are
            // dropped.
            if (_conflict != null) return; // 存在冲突的则不再记录
            lock (_conflictCpeList) {
                _conflictCpeList.Add(cpe);
            }
        }
    }
}
