using System.Collections.Generic;
using PhonebookServer.DataAPI;
using PhonebookServer.Lang;

namespace PhonebookServer.Utils
{
    public class LogUtils
    {
        /// <summary>
        /// The logs for display: each action key (MSG_...) becomes its text in the current
        /// language, with the parameter filled in ({0}, {1}... from its comma-separated parts) or
        /// appended. Id, time, remark and parameter are kept.
        /// </summary>
        public static List<LogInfo> ParseLogList(List<LogInfo> logs)
        {
            List<LogInfo> list = new List<LogInfo>();
            if (logs == null)
                return list;
            foreach (LogInfo log in logs)
            {
                string text = LangUtils.GetDynamicString(log.Action);
                if (!string.IsNullOrEmpty(log.Parameter))
                {
                    if (text.Contains("{0}"))
                    {
                        try
                        {
                            text = string.Format(text, log.Parameter.Split(','));
                        }
                        catch (System.FormatException)
                        {
                            text = text + " " + log.Parameter;
                        }
                    }
                    else
                        text = text + " " + log.Parameter;
                }
                list.Add(new LogInfo(log.Id, text, log.CreateTime, log.Remark, log.Parameter));
            }
            return list;
        }
    }
}
