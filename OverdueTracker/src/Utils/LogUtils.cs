/*
 * Translates log entries in place through LangUtils, putting the comma-separated arguments into
 * numbered placeholders. LangUtils.GetInstance must already have run, because Instance is read
 * directly.
 */
#pragma warning disable 1591
using System.Collections.Generic;
namespace OverdueTracker.Utils
{
    public class LogUtils
    {
        /// <summary>
        /// 解析日志列表
        /// </summary>
        /// <param name="logList"></param>
        /// <param name="lang"></param>
        public static void ParseLogList(List<MiraLin.Entity.Log.LogEntity> logList, string lang)
        {
            if (logList == null || logList.Count == 0)
                return;
            if (lang == null || lang.Trim().Length == 0)
                lang = "zh-CN";
            //解析日志变量
            foreach (MiraLin.Entity.Log.LogEntity log in logList)
            {
                // Action is replaced by its lookup result even when there is no translation, which
                // leaves null; Translate then returns null for it.
                log.Action = LangUtils.Instance.GetLang(log.Action, lang);
                if (log.Arguments != null)
                {
                    var argList = log.Arguments.Split(',');
                    log.Action = Translate(log.Action, argList, lang);
                }
            }
        }

        private static string Translate(string src, string[] replaces, string lang)
        {
            if (src == null)
                return null;
            //替换对应参数
            for (int i = 0; i < replaces.Length; i++)
            {
                //替换参数语言
                var rplStr = LangUtils.Instance.GetLang(replaces[i], lang);
                if (rplStr == null)
                    rplStr = replaces[i];
                // Each argument is itself looked up and falls back to its raw text, and the i-th
                // fills _FLAG(i+1)_. The template "Moved _FLAG1_ to _FLAG2_" with arguments "a,b"
                // becomes "Moved a to b" when neither argument has a translation. Spaces after
                // commas are kept.
                src = src.Replace("_FLAG" + (i + 1) + "_", rplStr);
            }
            return src;
        }
    }
}
#pragma warning restore 1591
