/*
 * Builds the body and subject of an HTML alert mail from a list of alerts. The constructor groups
 * the alerts by device MAC into _alertDict and keeps each group ordered by descending numeric
 * level. GetMailBody renders one header row per MAC and one row per alert. It then fills the
 * %body% and %server% markers of the mail.html template, which sits in the "PrivProvTemp" file
 * area. The level, type and subject are written as $KEY$ placeholders rather than final text.
 */
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Network;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace BelsaRix.Modules.Mail.Envelope
{
    /// <summary>
    /// 实体信封类
    /// </summary>
    public class HtmlMailEnveloper : IMailEnveloper
    {
        /// <summary>
        /// 邮件模板文件
        /// </summary>
        private const string MODEL_FILE = "mail.html";

        /// <summary>
        /// 存有模板文件的路径地址
        /// </summary>
        private string _modelFile = null;

        /// <summary>
        /// 告警信息全列表
        /// </summary>
        private List<AlertEntity> _alertList = null;

        /// <summary>
        /// 告警信息字典（以设备mac作为key）
        /// </summary>
        private Dictionary<string, List<AlertEntity>> _alertDict = null;        

        /// <summary>
        /// 构造函数
        /// </summary>
        public HtmlMailEnveloper(List<AlertEntity> alertList)
        {
            // The list is kept by reference. DevideByMac locks on it while grouping, so other code
            // that locks the same list waits meanwhile.
            _alertList = alertList;
            FileModel modelFile = new FileModel(null, "PrivProvTemp");
            // The template path is fixed here, but GetMailBody checks that the file exists on
            // every call.
            _modelFile = modelFile.CurrentDir + "/" + MODEL_FILE;            

            _alertDict = new Dictionary<string, List<AlertEntity>>();

            DevideByMac();
        }

        /// <summary>
        /// 获取邮件主题
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        public string GetMailSubject(AlertLevel level)
        {
            // The level argument is not used, so every alert mail gets the same subject key.
            return "$EE_SUBJECT_ALERT_DEV$";
        }

        /// <summary>
        /// 根据mac将告警内容分组
        /// </summary>
        private void DevideByMac()
        {
            // Null or empty input leaves the dictionary empty, and GetMailBody then returns an
            // empty string.
            if (_alertList == null || _alertList.Count == 0) return;
            lock(_alertList)
            {
                foreach(AlertEntity alert in _alertList)
                {
                    if(_alertDict.Keys.Contains(alert.Mac))
                    {
                        _alertDict[alert.Mac].Add(alert);
                        // The first alert for a MAC creates a new list without sorting. Later
                        // additions re-sort it with a2 minus a1, so higher numeric levels come
                        // first: levels 1, 3, 2 added in that order end up as 3, 2, 1. List.Sort
                        // is not stable, so alerts with equal levels may swap places.
                        _alertDict[alert.Mac].Sort(
                            delegate(AlertEntity a1,AlertEntity a2)
                            {
                                return ((int)a2.Level - (int)a1.Level);
                            }
                        );
                    }
                    else
                    {
                        _alertDict.Add(alert.Mac, new List<AlertEntity>() { alert });
                    }
                }
            }            
        }

        /// <summary>
        /// 获取邮件正文
        /// </summary>
        /// <returns></returns>
        public string GetMailBody()
        {
            string modelStr = null;            

            StringBuilder strB = new StringBuilder();
            // Returns before reading the template at all when there are no groups.
            if (_alertDict == null || _alertDict.Count == 0) return string.Empty;
            foreach (KeyValuePair<string,List<AlertEntity>> pair in _alertDict)
            {
                if(pair.Value == null || pair.Value.Count == 0)
                {
                    continue;
                }

                // Each MAC gets a header row spanning the four columns that follow: level, type,
                // time and remark.
                strB.Append("<tr><td class='mac' colspan='4' >").Append(pair.Key).Append("</td></tr>");

                foreach (AlertEntity alert in pair.Value)
                {
                    strB.Append("<tr>");

                    // Only HIGH, NORMAL and LOW produce a level cell, each with its own CSS class.
                    switch (alert.Level)
                    {
                        case AlertLevel.HIGH:
                            strB.Append("<td class='high'>").Append("$AT_LVL_HIG$").Append("</td>");
                            break;
                        case AlertLevel.NORMAL:
                            strB.Append("<td class='normal'>").Append("$AT_LVL_NOR$").Append("</td>");
                            break;
                        case AlertLevel.LOW:
                            strB.Append("<td class='low'>").Append("$AT_LVL_LOW$").Append("</td>");
                            break;
                    }

                    strB.Append("<td class='content'>");
                    // A type outside the four listed leaves this content cell empty.
                    switch (alert.Type)
                    {
                        case WarnType.CTRL_FAIL:
                            strB.Append("$AT_TYPE_CTRL_FAIL$");
                            break;
                        case WarnType.OFFLINE:
                            strB.Append("$AT_TYPE_OFFLINE$");
                            break;
                        case WarnType.REG_EXCEPTION:
                            strB.Append("$AT_TYPE_REG_EXCEPTION$");
                            break;
                        case WarnType.CONFLICT:
                            strB.Append("$AT_TYPE_CONFLICT$");
                            break;
                    }
                    strB.Append("</td>");

                    strB.Append("<td class='content'>").Append(alert.CreateTime).Append("</td>");
                    strB.Append("<td class='content'>").Append(alert.Remark).Append("</td>");
                    strB.Append("</tr>");
                }
            }
            // Without the template file, the rows built above are discarded and an empty string is
            // returned.
            if (File.Exists(_modelFile))
            {
                lock(_modelFile)
                {
                    // FileShare.Read lets other readers open the template while this one reads it.
                    using (FileStream fileStream = File.Open(_modelFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (StreamReader reader = new StreamReader(fileStream))
                        {
                            modelStr = reader.ReadToEnd();
                            if (modelStr != null)
                            {
                                modelStr = modelStr.Replace("%body%", strB.ToString()).Replace("%server%",GetServerAddr());
                            }
                        }
                    }
                }
                
                return modelStr;
            }
            return string.Empty;
        }

        /// <summary>
        /// 获取当前设备管理平台的域名
        /// </summary>
        /// <returns></returns>
        private string GetServerAddr()
        {
            // Always uses http, with the domain and port both taken from NetworkUtil.
            return "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort();
        }
    }
}
