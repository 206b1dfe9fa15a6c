/*
 * Writes operation log entries for an owner and turns stored entries back into readable,
 * translated text. AddLog and AddLogEx save one timestamped entry per call. The login-timeout
 * helper writes such entries either for a named user or for every stored login status whose
 * account is no longer online. ParseLogList translates each entry's action key and, through
 * Translate, puts its comma-separated arguments into the _FLAGn_ placeholders.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;
using MiraLin.Entity.Account;
using MiraLin.Entity.Log;
using BelsaRix.Modules.Auth;
using BelsaRix.Modules.I18n;
using BelsaRix.Utils;

namespace BelsaRix.Modules.Log
{
    public class OperateRecorder
    {
        /// <summary>
        /// Returns true whenever AddLogEx returns normally; an exception from saving propagates
        /// instead.
        /// </summary>
        public static bool AddLog(string ownerId, string user, string action,
            string parameter = null, string remark = null)
        {
            AddLogEx(ownerId, user, action, parameter, remark);
            return true;
        }
        public static LogEntity AddLogEx(string ownerId, string user, string action,
          string parameter = null, string remark = null)
        {
            LogProxy logProxy = new LogProxy(ownerId);
            LogEntity log = new LogEntity();
            log.OwnerId = ownerId; log.User = user;
            log.Action = action; log.Remark = remark;
            log.Arguments = parameter;
            log.CreateTime = TimeUtil.CurrentTime;
            logProxy.AddLogs(new List<LogEntity>() { log });
            return log;
        }

        /// <summary>
        /// With a username, it only records the timeout. With null, it scans all stored login
        /// statuses; for each account that is not online it records a timeout under that owner and
        /// deletes the owner's status.
        /// </summary>
        public static void AddLoginTimeoutLog(string ownerId, string username)
        {
            if (username != null)
            {
                AddLog(ownerId, username, "LG_MSG_LI_TIMEOUT", username, null);
            }
            else
            {
                LoginStatusProxy proxy = new LoginStatusProxy();
                List<LoginStatusEntity> list = proxy.GetLoginStatus();
                if (list != null)
                {
                    AccountHandler accountHandler = new AccountHandler();
                    foreach (LoginStatusEntity entity in list)
                    {
                        if (!accountHandler.IsAccountOnline(entity))
                        {
                            AddLog(entity.OwnerId, entity.Username, "LG_MSG_LI_TIMEOUT", entity.Username, null);
                            proxy.DeleteLoginStatus(entity.OwnerId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Placeholders are numbered from 1: replaces[0] fills _FLAG1_, replaces[1] fills _FLAG2_,
        /// and so on. Each argument is itself looked up as a language key and used raw when the
        /// lookup returns "undefined". For example, "Deleted _FLAG1_" with {"abc"} and no key abc
        /// gives "Deleted abc".
        /// </summary>
        public static string Translate(string src, string[] replaces, string lang)
        {
            for (int i = 0; i < replaces.Length; ++i)
            {
                string tmp = LangHelper.GetLangByKey(null, replaces[i], lang);
                if (tmp == "undefined")
                    tmp = replaces[i];
                src = src.Replace("_FLAG" + (i + 1) + "_", tmp);
            }
            return src;
        }

        /// <summary>
        /// Overwrites each entry's Action in place. An entry with null Arguments gets only the key
        /// translation, with no placeholder substitution.
        /// </summary>
        public static void ParseLogList(List<LogEntity> logList, string lang = "")
        {
            if (logList == null || logList.Count == 0)
                return;
            foreach (LogEntity log in logList)
            {
                if (log.Arguments == null)
                {
                    log.Action = LangHelper.GetLangByKey(null, log.Action, lang);
                    continue;
                }
                string[] replaces = log.Arguments.Split(new char[] { ',' });
                log.Action = Translate(LangHelper.GetLangByKey(null, log.Action, lang), replaces, lang);
            }
        }
    }
}
