/*
 * Imports a device's uploaded access-log text into the log store of the device's owner. The
 * request id supplies the device MAC, and the constructor resolves the device and builds proxies
 * scoped to its owner. Arrange checks the header row, parses the remaining rows on the thread pool
 * in groups of 1000, drops rows whose CreateTime is already stored for that MAC, saves the rest
 * and reports a final status for the request. Each parsed row gets its operator name from card and
 * user lists that are loaded once per instance and shared by all worker threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MiraLin.Entity.User;

namespace BelsaRix.Modules.Log
{
    public class EgsLogKeeper
    {
        /// <summary>
        /// Number of leading characters of the request id taken as the device MAC.
        /// </summary>
        const int MAC_LEN = 12;

        private string _reqId = null;
        private DeviceEntity _device = null;
        private EgsLogProxy _egsLogProxy = null;
        private GenCardProxy _genCardProxy = null;        
        private AdminCardProxy _adminCardProxy = null;
        private UserProxy _userProxy = null;
        /// <summary>
        /// Each cached list is filled from its proxy on the first lookup and then reused for every
        /// later row of this instance. Null means the list is not loaded yet.
        /// </summary>
        private List<GenCardEntity> _genCardList = null;
        private List<AdminCardEntity> _adminCardList = null;
        private List<UserEntity> _userList = null;
        private List<string> _titleList = null;
       
        /// <summary>
        /// Precondition: reqId has at least 12 characters and its prefix matches a known device.
        /// _device is dereferenced right away, so every proxy below is bound to that device's
        /// owner.
        /// </summary>
        public EgsLogKeeper(string reqId)
        {
            _reqId = reqId;
            _device = Core.Manage.Instance?.GetDeviceByMac(_reqId.Substring(0, MAC_LEN));
            _egsLogProxy = new EgsLogProxy(_device.OwnerId);
            _genCardProxy = new GenCardProxy(_device.OwnerId);
            _userProxy = new UserProxy(_device.OwnerId);
            _adminCardProxy = new AdminCardProxy(_device.OwnerId);
        }
        /// <summary>
        /// Sets _titleList only when the header splits into two or more comma-separated fields. A
        /// single field or null input leaves it null, which Arrange reports as a format error.
        /// </summary>
        private void ParseTitle(string data)
        {
            if (data == null)
                return;            
            string[] items = data.Split(new char[] { ',' });
            if (items.Length > 1)
            {
                _titleList = new List<string>();               
                foreach (string s in items)
                {
                    _titleList.Add(s);
                }
            }
        }      
        /// <summary>
        /// The empty-input and bad-header exits report an error status for _reqId, and the normal
        /// path reports "Done" after saving. A worker exception is rethrown before either status is
        /// reached.
        /// </summary>
        public void Arrange(string data)
        {
            if (data == null || data.Length == 0)
            {
                Controllers.FollowStatus.GetInstance().FinalStatusInError(_reqId, 1, "CS_EMPTY_EGSLOG", null);//空的文件
                return;
            }
            // Splits on CR and LF separately and drops empty entries, so CRLF, LF-only and blank
            // lines all give one entry per non-empty line.
            string[] rows = data.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            List<string> rowList = rows.ToList();
             
            ParseTitle(rowList.FirstOrDefault());
            if (_titleList == null || _titleList.Count == 0)
            {
                Controllers.FollowStatus.GetInstance().FinalStatusInError(_reqId, 1, "CS_ERR_FORMAT_EGSLOG", null);
                return;
            }

            // The header row is removed so that only data rows are grouped. If it was the only
            // row, groupCount stays 0 and nothing is queued.
            rowList.RemoveAt(0);           
            List<EgsLogEntity> egsLogList = new List<EgsLogEntity>();
            // Ceiling of the row count divided by 1000. For 2500 rows the division gives 2 and the
            // remainder raises it to 3, so the groups are rows 0-999, 1000-1999 and 2000-2499.
            int groupCount = rowList.Count / 1000;     
            int doneCount = 0;
            Exception workerError = null;
            if (rowList.Count % 1000 != 0)
                ++groupCount;
            for (int i = 0; i < groupCount; ++i)
            {
                // Each group gets a fresh list, so the closure below captures only that group's
                // rows.
                List<string> tmpList = new List<string>();
                for (int j = i * 1000; j < rowList.Count && j < (i + 1) * 1000; ++j)
                {
                    tmpList.Add(rowList[j]);
                }
               
                System.Threading.ThreadPool.QueueUserWorkItem(t =>
                 {
                     try
                     {
                         if (tmpList != null)
                         {
                             List<EgsLogEntity> tmpEgsLogList = Parse2EgsLogs(tmpList);
                             if (tmpEgsLogList != null && tmpEgsLogList.Count > 0)
                             {
                                 // Workers finish in any order, so egsLogList is filled group by
                                 // group in completion order, not file order. The lock keeps
                                 // concurrent AddRange calls apart.
                                 lock (egsLogList)
                                 {
                                     egsLogList.AddRange(tmpEgsLogList);
                                 }
                             }
                         }
                     }
                     catch (Exception ex)
                     {
                         workerError = ex;
                     }
                     finally
                     {
                         // Counted after the results are added, including for a group that throws.
                         System.Threading.Interlocked.Increment(ref doneCount);
                     }
                 });
            }
            // Polls every 10 ms until every queued group has incremented doneCount. The increment
            // is in finally, so a group that throws still releases this wait.
            while (doneCount != groupCount)
            {
                System.Threading.Thread.Sleep(10);
            }
            // Rethrows one captured worker exception with its original stack trace. Nothing has
            // been saved at this point.
            if (workerError != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(workerError).Throw();

            // Duplicates are judged only against logs already stored for this MAC, by comparing
            // CreateTime strings. Rows within the new batch are not compared with each other.
            List<EgsLogEntity> existList = _egsLogProxy.GetLogsByMac(_device.Mac);
            if (existList == null || existList.Count == 0)
            {
                if (egsLogList.Count != 0)
                {
                    _egsLogProxy.AddLogs(egsLogList);
                }
            }
            else
            {
                List<EgsLogEntity> logList = new List<EgsLogEntity>();
                foreach(EgsLogEntity log in egsLogList)
                {
                    bool found = false;
                    foreach (EgsLogEntity tmpLog in existList)
                    {
                        if (log.CreateTime == tmpLog.CreateTime)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        logList.Add(log);
                }
                if (logList.Count > 0)
                {
                    _egsLogProxy.AddLogs(logList);
                }
            }
            Controllers.FollowStatus.GetInstance().AddFinalStatus(_reqId, "Done", null);
           
        }          
        /// <summary>
        /// Returns null for an empty group. Rows that Parse2EgsLog rejects are skipped without
        /// error.
        /// </summary>
        private List<EgsLogEntity> Parse2EgsLogs(List<string> data)
        {
            if (data == null || data.Count == 0)
                return null;
            List<EgsLogEntity> logList = new List<EgsLogEntity>();
            foreach (string log in data)
            {
                EgsLogEntity egsLog = Parse2EgsLog(log);
                if (egsLog != null)
                    logList.Add(egsLog);
            }
            return logList;
        }
        /// <summary>
        /// Linear search by exact CardId in the cached general-card list. A blank id returns null
        /// without loading the list.
        /// </summary>
        private GenCardEntity GetGenCardByCardId(string cardId)
        {
            if (cardId == null || cardId.Trim().Length == 0)
                return null;
            if(_genCardList == null)
            {
                // Called from several thread-pool workers; the lock lets only one loader use the
                // proxy at a time.
                lock(_genCardProxy)
                {
                    _genCardList = _genCardProxy.GetCards();
                }              
            }
            if (_genCardList != null && _genCardList.Count > 0)
            {
                foreach (GenCardEntity card in _genCardList)
                {
                    if (card.CardId == cardId)
                        return card;
                }
            }
            return null;
        }
        private AdminCardEntity GetAdminCardByCardId(string cardId)
        {
            if (cardId == null || cardId.Trim().Length == 0)
                return null;
            if (_adminCardList == null)
            {
                lock (_adminCardProxy)
                {
                    _adminCardList = _adminCardProxy.GetCards();
                }
            }
            if (_adminCardList != null && _adminCardList.Count > 0)
            {
                foreach (AdminCardEntity card in _adminCardList)
                {
                    if (card.CardId == cardId)
                        return card;
                }
            }
            return null;
        }
        /// <summary>
        /// Matches on IdString, which Parse2EgsLog compares with a general card's UserId.
        /// </summary>
        private UserEntity GetUserById(string id)
        {
            if (id == null || id.Trim().Length == 0)
                return null;
            if (_userList == null)
            {
                lock (_userProxy)
                {
                    _userList = _userProxy.GetUsers();
                }
            }
            if (_userList != null && _userList.Count > 0)
            {
                foreach (UserEntity user in _userList)
                {
                    if (user.IdString == id)
                        return user;
                }
            }
            return null;
        }
        /// <summary>
        /// Turns one comma-separated row into a log entity for this device. Column 0 is not read,
        /// columns 1 to 5 give result, time, operator, card number and access type, and extra
        /// columns are ignored. A row with fewer than six columns yields null.
        /// </summary>
        private EgsLogEntity Parse2EgsLog(string data)
        {
            if (data == null || data.Length == 0)
                return null;
            string[] items = data.Split(new char[] { ',' });
            if (items == null || items.Length < 6)//Column is at least six
                return null;
            EgsLogEntity log = new EgsLogEntity();
            log.OwnerId = _device.OwnerId;
            log.Mac = _device.Mac;
            log.Result = items[1];
            log.CreateTime = items[2];
            log.Operator = items[3];
            log.CardNumber = items[4];
            log.AccessType = items[5];
            // Operator name precedence: the user name of a general card's user, else the general
            // card's name, else an admin card's name, else the raw column 3 value. Admin cards are
            // tried only when no general card matches.
            if(log.CardNumber != null && log.CardNumber.Trim().Length > 0)
            {
                GenCardEntity genCard = GetGenCardByCardId(log.CardNumber);
                if(genCard != null)
                {                    
                    log.Operator = genCard.Name;
                    if(genCard.UserId != null)
                    {
                        UserEntity user = GetUserById(genCard.UserId);
                        if (user != null)
                            log.Operator = user.UserName;
                    }
                }
                else//尝试查admin card
                {
                    AdminCardEntity adminCard = GetAdminCardByCardId(log.CardNumber);
                    if(adminCard != null)
                    {
                        log.Operator = adminCard.Name;
                    }
                }
            }
            return log;            
        }
    }
}
