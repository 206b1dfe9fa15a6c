/*
 * Renders grouped device alerts as the body of an HTML mail. The constructor fixes the template
 * path (GroupAlert.html under the PrivProvTemp directory) and keeps the group list. GetMailBody
 * reads that template and puts the table rows built by SetMailBody in place of %body%. The subject
 * and the alert-type cells are written as $KEY$ placeholders, which MailLangAdapter in MailSender
 * later replaces with translated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.IO;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Rule.Action;
using MiraLin.Entity.Log;

namespace BelsaRix.Modules.Mail.Envelope
{
    // 设备异常邮件装载器
    public class DeviceExceptionMailEnveloper : IMailEnveloper
    {
        private const string MODEL_FILE = "GroupAlert.html";

        private string _modelFile = null;

        private List<GroupAlert> _groupAlertList = null;

        /*************************************************
        ' Function Name:DeviceExceptionMailEnveloper
        ' Description :  构造函数.
        ' Parameter : 
		'		@groupAlertList 组告警集
        ' Return : 
        *************************************************/
        public DeviceExceptionMailEnveloper(List<GroupAlert> groupAlertList)
        {
            FileModel fileModel = new FileModel(null, "PrivProvTemp");
            _modelFile = fileModel.CurrentDir + "/" + MODEL_FILE;
            _groupAlertList = groupAlertList;
        }

        /*************************************************
        ' Function Name:GetMailBody
        ' Description : 获取邮件内容.
        ' Parameter : 
        ' Return : 
        *************************************************/
        public string GetMailBody()
        {
            // A null list yields an empty body. An empty list still loads the template, and %body%
            // is then filled with nothing.
            if (_groupAlertList == null) return string.Empty;

            // A missing template gives an empty body rather than an error, and the mail can still
            // be sent with no content.
            if (File.Exists(_modelFile))
            {
                string tpl = null;

                // The lock is taken on this instance's own path string, so it only stops
                // overlapping GetMailBody calls on the same object. FileShare.Read lets other
                // readers open the file meanwhile.
                lock (_modelFile)
                {
                    using (FileStream fs = File.Open(_modelFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            tpl = sr.ReadToEnd();
                            if (tpl != null)
                            {
                                // Every %body% marker in the template receives the same rows.
                                tpl = tpl.Replace("%body%", SetMailBody());
                            }
                        }
                    }
                }

                return tpl;
            }

            return string.Empty;
        }

        /*************************************************
        ' Function Name:GetMailSubject
        ' Description : 获取邮件主题.
        ' Parameter : 
        ' Return : 
        *************************************************/
        public string GetMailSubject(AlertLevel level)
        {
            return "$EE_SUBJECT_ALERT_GRP$";
        }

        private string SetMailBody()
        {
            StringBuilder sb = new StringBuilder();

            if (_groupAlertList == null || _groupAlertList.Count == 0) return string.Empty;

            foreach (GroupAlert groupAlert in _groupAlertList)
            {
                // A group with no name, no alert list or a WarningLine of zero adds neither a
                // title row nor any of its alerts.
                if (groupAlert.GroupName == null || groupAlert.AlertList == null || groupAlert.WarningLine == 0) continue;

                // 对同组内的告警进行排序
                List<AlertEntity> alertList = groupAlert.AlertList.OrderByDescending(x => x.CreateTime).ToList();

                // The line is scaled by 100 and given a % suffix, so group A with a line of 0.5
                // heads its block as A:50%. The title is HTML-encoded before it goes into the
                // four-column cell.
                string title = groupAlert.GroupName + ":" + groupAlert.WarningLine * 100 + "%";
                sb.Append("<tr><td class='groupName' colspan='4' >").Append(HttpUtility.HtmlEncode(title)).Append("</td></tr>");

                // Alerts come out latest CreateTime first, one row each holding MAC, type, time
                // and remark.
                foreach (AlertEntity alert in alertList)
                {
                    sb.Append("<tr>");
                    sb.Append("<td class='content'>").Append(HttpUtility.HtmlEncode(alert.Mac)).Append("</td>");
                    sb.Append("<td class='content'>");
                    // Only the four known types map to a placeholder; any other type leaves the
                    // cell empty.
                    switch (alert.Type)
                    {
                        case WarnType.CTRL_FAIL: sb.Append("$AT_TYPE_CTRL_FAIL$"); break;
                        case WarnType.AREYOU_THERE: sb.Append("$AT_TYPE_OFFLINE$"); break;
                        case WarnType.REG_EXCEPTION: sb.Append("$AT_TYPE_REG_EXCEPTION$"); break;
                        case WarnType.ADDR_CONFLICT: sb.Append("$AT_TYPE_CONFLICT$"); break;
                    }
                    sb.Append("</td>");
                    sb.Append("<td class='content'>").Append(HttpUtility.HtmlEncode(alert.CreateTime)).Append("</td>");
                    sb.Append("<td class='content'>").Append(HttpUtility.HtmlEncode(alert.Remark)).Append("</td>");
                    sb.Append("</tr>");
                }
            }

            return sb.ToString();
        }
    }
}
