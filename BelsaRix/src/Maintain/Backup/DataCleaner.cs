/*
 * Archives and purges overdue data for one account on a background thread, one Backuper per listed
 * type. The constructor only creates the thread; StartClean starts it, and a second call throws
 * because a Thread can be started only once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using MiraLin.Entity.Account;
namespace BelsaRix.Maintain.Backup
{
    public class DataCleaner
    {
        private AccountEntity _account = null;
        private string _overDueDate = null;
        private Thread _backupThd = null;
        private List<BackuperType> _backuperTypeList = null;

        public DataCleaner(AccountEntity account, string overDueDate, List<BackuperType> backuperTypeList)
        {
            _account = account;
            _overDueDate = overDueDate;
            _backuperTypeList = backuperTypeList;
            _backupThd = new Thread(CleanData);
        }

        private void CleanData()
        {
            if (_backuperTypeList == null)
                return;

            foreach (BackuperType backuperType in _backuperTypeList)
            {
                try
                {
                    // The order must match the (overdueTime, ownerId) constructor that every
                    // concrete Backuper, such as LogBackuper, declares.
                    object[] paraArr = new object[] { _overDueDate, _account.IdString };
                    // Reflection maps a type such as Log to BelsaRix.Maintain.Backup.LogBackuper.
                    // An unknown name makes GetType return null and CreateInstance throw, and the
                    // empty catch then moves on to the next type.
                    Backuper backuper = (Backuper)Activator.CreateInstance(
                        Type.GetType("BelsaRix.Maintain.Backup." + backuperType.ToString() + "Backuper"), paraArr);
                    backuper.Backup();
                }
                catch { }
            }
        }

        public void StartClean()
        {
            _backupThd.Start();
        }
    }
}
