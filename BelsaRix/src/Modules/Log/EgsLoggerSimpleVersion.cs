/*
 * Turns comma-separated access log lines sent by a device into EgsLogEntity records and buffers
 * them for batch writes. The device's MAC is first resolved to an owner id. A card number is
 * resolved to a display name through a card lookup. Both lookups are cached in static
 * dictionaries. Entries are buffered per owner in a third static dictionary and written to the
 * database once 100 are pending in total. Each dictionary is locked on itself while it is read or
 * changed. Exceptions inside NewEgsLog are caught and their message is written through NLogLogger.
 */
using BelsaRix.Utils;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using MiraLin.Entity.Card;
using MiraLin.Entity.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;

namespace BelsaRix.Modules.Log
{
    public class EgsLoggerSimpleVersion
    {
        /// <summary>
        /// Maps "ownerId|cardNumber" to a display name; entries are only ever added here, never
        /// refreshed or removed.
        /// </summary>
        private static Dictionary<string, string> _cardInfoDict = new Dictionary<string, string>();
        /// <summary>
        /// Maps a device MAC to its owner id; like the card cache, it only grows.
        /// </summary>
        private static Dictionary<string, string> _ownDict = new Dictionary<string, string>();
        /// <summary>
        /// Pending log entries per owner id, flushed and emptied by Record.
        /// </summary>
        private static Dictionary<string, List<EgsLogEntity>> _egsLogDict = new Dictionary<string, List<EgsLogEntity>>();
        private static String GetLogPath()
        {
            // Builds the application root path plus RENVIRA_FILES/Log and creates the folder if
            // absent, so NLogLogger always receives an existing directory.
            String filePath = HttpRuntime.AppDomainAppPath.ToString() + "RENVIRA_FILES" + '/' + "Log";

            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }
            return filePath;
        }

        public static void NewEgsLog(string mac, string logContent)
        {
            try
            {
                if (mac == null || mac.Trim().Length == 0)
                {
                    return;
                }
                if (logContent == null || logContent.Trim().Length == 0)
                {
                    return;
                }
                // Field 0 is ignored; fields 1 to 5 are result, time, operator, card number and
                // access type, and any extra fields are dropped. For example, "a,1,t,op,123,2"
                // gives Result "1" and CardNumber "123". Fields cannot contain commas.
                string[] logLists = logContent.Split(',');
                if (logLists.Length < 6)
                {
                    return;
                }
                string ownerId = GetOwnerIdByMac(mac);
                // A MAC with no known owner causes the line to be dropped silently.
                if (ownerId == null)
                {
                    return;
                }

                EgsLogEntity logEntity = new EgsLogEntity();
                logEntity.OwnerId = ownerId;
                logEntity.Mac = mac;
                logEntity.Result = logLists[1];
                logEntity.CreateTime = logLists[2];
                logEntity.Operator = logLists[3];
                logEntity.CardNumber = logLists[4];
                logEntity.AccessType = logLists[5];
                // The device-sent operator is replaced only when a card number is present and a
                // name is found for it.
                if (logEntity.CardNumber != null && logEntity.CardNumber.Trim().Length > 0)
                {
                    string cardName = GetCardNameByNumber(logEntity.CardNumber, ownerId);
                    if (cardName != null)
                    {
                        logEntity.Operator = cardName;
                    }
                }

                HandleLog(logEntity);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the entry being built is lost.
                NLogLogger.LogRecord("EgsLoggerSimpleVersion", ex.Message, GetLogPath());
            }
        }

        /// <summary>
        /// Checks the cache under the lock, then queries DeviceUtil outside it, so two threads can
        /// query the same MAC at once. The second thread's Add then throws a duplicate-key
        /// exception, which the empty catch swallows.
        /// </summary>
        private static string GetOwnerIdByMac(string mac)
        {
            //首先从字典缓存中取值
            lock (_ownDict)
            {
                if (_ownDict != null && _ownDict.Keys != null && _ownDict.Keys.Contains(mac))
                {
                    return _ownDict[mac];
                }
            }

            //Mac 获取所有者Id
            string owner = DeviceUtil.GetOwnerIdByMac(mac);
            // A blank or null owner is not cached, so that MAC is looked up again on every call.
            if (owner != null && owner.Trim().Length > 0)
            {
                //将所有者Id和Mac一同缓存到Dictionary中
                try
                {
                    lock (_ownDict)
                    {
                        _ownDict.Add(mac, owner);
                    }
                }
                catch
                {
                }
                return owner;
            }
            return null;
        }

        /// <summary>
        /// 根据卡号获取卡名称
        /// </summary>
        /// <param name="number"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public static string GetCardNameByNumber(string number, string ownerId)
        {
            //首先从缓存字典中查询
            string cacheKey = ownerId + "|" + number;
            // The key includes the owner, so the same card number under two owners is cached
            // separately; owner "A" and number "123" give "A|123".
            lock (_cardInfoDict)
            {
                if (_cardInfoDict != null && _cardInfoDict.Keys != null && _cardInfoDict.Keys.Contains(cacheKey))
                {
                    return _cardInfoDict[cacheKey];
                }
            }
            string cardName;
            //如果从缓存字典查询失败则从数据库中查询
            GenCardEntity copEntity = new GenCardProxy(ownerId).GetCardByCardId(number);
            // General cards are checked first. The card's own name is used unless the card has a
            // user id and that user is found, in which case the user's UserName wins.
            if (copEntity != null)
            {
                cardName = copEntity.Name;
                if (copEntity.UserId != null)
                {
                    UserEntity uEntity = new UserProxy(ownerId).GetUserById(copEntity.UserId);
                    if (uEntity != null)
                    {
                        cardName = uEntity.UserName;
                    }
                }
                //缓存卡id和卡信息到字典中
                try
                {
                    lock (_cardInfoDict)
                    {
                        // A racing thread may already have added this key; the duplicate-key
                        // exception is swallowed and the computed name is still returned.
                        _cardInfoDict.Add(cacheKey, cardName);
                    }
                }
                catch
                {
                }

                return cardName;
            }

            // Falls back to admin cards, whose Name is cached and returned as is.
            AdminCardEntity acEntity = new AdminCardProxy(ownerId).GetCardByCardId(number);
            if (acEntity != null)
            {
                //缓存卡id和卡信息到字典中
                try
                {
                    lock (_cardInfoDict)
                    {
                        _cardInfoDict.Add(cacheKey, acEntity.Name);
                    }
                }
                catch
                {
                }
                return acEntity.Name;
            }
            // When neither lookup finds a card, nothing is cached, so the next call queries both
            // again.
            return null;
        }


        /// <summary>
        /// 处理日志
        /// </summary>
        /// <param name="traceLog"></param>
        private static void HandleLog(EgsLogEntity traceLog)
        {
            if (traceLog != null && !string.IsNullOrEmpty(traceLog.OwnerId))
            {
                // Record runs while this lock is held, so no entry can be appended while the
                // buffer is being written and cleared.
                lock (_egsLogDict)
                {
                    if (_egsLogDict.Keys.Contains(traceLog.OwnerId))
                    {
                        _egsLogDict[traceLog.OwnerId].Add(traceLog);
                    }
                    else
                    {
                        _egsLogDict.Add(traceLog.OwnerId, new List<EgsLogEntity>() { traceLog });
                    }
                    Record(_egsLogDict);
                }
            }
        }


        /// <summary>
        /// 写入日志到数据库
        /// </summary>
        /// <param name="logDict"></param>
        private static void Record(Dictionary<string, List<EgsLogEntity>> logDict)
        {
            // The threshold counts entries across all owners: 60 for owner A plus 40 for B makes
            // 100, so both lists are written. Below 100, entries stay only in memory.
            if (logDict == null || logDict.Values.Sum(logs => logs.Count) < 100)
            {
                return;
            }
            foreach (var item in logDict)
            {
                // Each owner's list is written through a proxy created for that owner id.
                new EgsLogProxy(item.Key).AddLogs(item.Value);
            }
            // Clear runs only after every AddLogs call has returned.
            logDict.Clear();
        }
    }
}
