/*
 * Merges a logged-in user's unintegrated activity logs into one summary record. The constructor
 * builds both proxies from session values. HandleUnintegratedActiveLogs finds the login status by
 * the session's "User" value and fetches that status's unintegrated logs by its IdCookie. It
 * merges them through IntegrateActiveLogs, stores the merged record, then deletes the source logs
 * by IdString. Nothing is written or deleted when the session, the login status or the log list is
 * missing, or when no log carries an action.
 */
using BelsaRix.Modules.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MiraLin.Entity.Log;
using MiraLin.Entity.Account;

namespace BelsaRix.Modules.Log
{
    public class ActiveLogHandler
    {
        /// <summary>
        /// session变量
        /// </summary>
        private HttpSessionStateBase _session = null;
        /// <summary>
        /// 数据库操作对象
        /// </summary>
        private ActiveLogProxy _activeLogProxy = null;
        private LoginStatusProxy _loginStatusProxy = null;

        public ActiveLogHandler(HttpSessionStateBase session)
        {
            _session = session;
            // The proxy is scoped to the session's "TrueUserId" value; a missing key casts to
            // null.
            _activeLogProxy = new ActiveLogProxy((string)session["TrueUserId"]);
            _loginStatusProxy = new LoginStatusProxy();
        }

        public void HandleUnintegratedActiveLogs()
        {
            if (_session == null)
                return;

            LoginStatusEntity loginStatus = _loginStatusProxy.GetLoginStatusByUsername((string)_session["User"]);
            if (loginStatus == null)
                return;

            List<ActiveLogEntity> activeLogList = _activeLogProxy.GetUnintegratedLogs(loginStatus.IdCookie);
            if (activeLogList == null || activeLogList.Count == 0)
                return;

            ActiveLogEntity instance = IntegrateActiveLogs(activeLogList);
            if (instance != null)
            {
                // The summary is added before the sources are deleted, so if AddLogs throws, the
                // original logs are still there.
                _activeLogProxy.AddLogs(new List<ActiveLogEntity>() { instance });
                _activeLogProxy.DeleteLogs(activeLogList.Select(a => a.IdString).ToList());
            }
        }

        /// <summary>
        /// 对activeLogList进行log信息融合，生成一条新的日志信息
        /// 只是对第一次和最后一次操作信息进行记录
        /// </summary>
        /// <param name="activeLogList"></param>
        /// <returns></returns>
        private ActiveLogEntity IntegrateActiveLogs(List<ActiveLogEntity> activeLogList)
        {
            if (activeLogList == null || activeLogList.Count == 0)
                return null;

            ActiveLogEntity activeLog = new ActiveLogEntity();

            // The Cookie comes from the first log; every log in the list came from one IdCookie
            // query in HandleUnintegratedActiveLogs.
            activeLog.Cookie = activeLogList[0].Cookie;
            activeLog.ActionList = new List<ActionBean>();

            foreach (ActiveLogEntity log in activeLogList)
            {
                if (log.ActionList == null || log.ActionList.Count == 0)
                    continue;

                // Only each log's first action is kept: logs with actions [a, b] and [c] give [a,
                // c] before sorting.
                activeLog.ActionList.Add(log.ActionList.First());
            }

            // Returns null when every log had a null or empty ActionList, so the caller neither
            // adds nor deletes anything.
            if (activeLog.ActionList.Count == 0)
                return null;

            //按照createTime排序
            activeLog.ActionList.Sort(
                delegate(ActionBean a1, ActionBean a2)
                {
                    return a1.CreateTime.CompareTo(a2.CreateTime);
                }
            );

            // The list is sorted by CreateTime in ascending order, so first and last are the
            // earliest and latest kept actions. For example, times 10:05, 10:01 and 10:09 give a
            // StartTime of 10:01 and an EndTime of 10:09.
            activeLog.StartTime = activeLog.ActionList.First().CreateTime;
            activeLog.EndTime = activeLog.ActionList.Last().CreateTime;

            return activeLog;
        }
 
    }
}
