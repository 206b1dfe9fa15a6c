/*
 * Wraps a notification's message in the notify.html template to form an HTML mail body, and
 * supplies a fixed $KEY$ subject for later translation. The template path is fixed in the
 * constructor, and GetMailBody reads the file and substitutes %body%.
 */
using System;
using System.Web;
using MiraLin.Entity.Notification;
using BelsaRix.Modules.FileIO;
using System.IO;
using MiraLin.Entity.Log;
using BelsaRix.Modules.I18n;

namespace BelsaRix.Modules.Mail.Envelope
{
    // 通知邮件装载器
    public class NotifyMailEnveloper : IMailEnveloper
    {
        private const string MODEL_FILE = "notify.html";

        private string _modelFile = null;

        private NotifyEntity _notify = null;

        /*************************************************
        ' Function Name:NotifyMailEnveloper
        ' Description :  构造函数.
        ' Parameter : 
		'		@notify 目标通知实体类
        ' Return : 
        *************************************************/
        public NotifyMailEnveloper(NotifyEntity notify)
        {
            FileModel fileModel = new FileModel(null, "PrivProvTemp");

            _modelFile = fileModel.CurrentDir + "/" + MODEL_FILE;
            _notify = notify;
        }

        /*************************************************
        ' Function Name:GetMailBody
        ' Description :  获取邮件内容.
        ' Parameter : 
        ' Return : 
        *************************************************/
        public string GetMailBody()
        {
            // A null notification gives an empty body before the file is touched.
            if (_notify == null) return string.Empty;

            // A missing template also gives an empty body, not null.
            if (File.Exists(_modelFile))
            {
                string tpl = null;

                lock (_modelFile)
                {
                    using (FileStream fs = File.Open(_modelFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            tpl = sr.ReadToEnd();
                            if (tpl != null)
                            {
                                // The message goes in without HTML encoding, so markup it holds is
                                // rendered in the mail. A null Message makes Replace remove the
                                // marker.
                                tpl = tpl.Replace("%body%", _notify.Message);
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
            // The level is not used; every notification shares one subject key.
            return "$EE_SUBJECT_NOTIFY$";
        }
    }
}
