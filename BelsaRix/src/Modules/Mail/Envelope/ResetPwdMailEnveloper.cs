/*
 * Produces the password-reset mail: the reset.html template from the PrivProvTemp directory, with
 * %server% replaced by the URL given to the constructor, plus a fixed subject placeholder.
 */
using System;
using System.Web;
using BelsaRix.Modules.FileIO;
using System.IO;
using MiraLin.Entity.Log;
using BelsaRix.Modules.I18n;

namespace BelsaRix.Modules.Mail.Envelope
{
    // 重置密码邮件装载器
    public class ResetPwdMailEnveloper : IMailEnveloper
    {
        private const string MODEL_FILE = "reset.html";

        private string _modelFile = null;

        private string _url = null;

        /*************************************************
        ' Function Name:ResetPwdMailEnveloper
        ' Description :  构造函数.
        ' Parameter : 
		'		@url 目标URL
        ' Return : 
        *************************************************/
        public ResetPwdMailEnveloper(string url)
        {
            FileModel fileModel = new FileModel(null, "PrivProvTemp");

            _modelFile = fileModel.CurrentDir + "/" + MODEL_FILE;
            _url = url;
        }

        /*************************************************
        ' Function Name:GetMailSubject
        ' Description :  获取邮件标题.
        ' Parameter : 
        ' Return : 
        *************************************************/
        public string GetMailSubject(AlertLevel level)
        {
            // Level is not used. MailLangAdapter translates the key when the mail is sent.
            return "$EE_SUBJECT_FGT_PWD$";
        }

        /*************************************************
        ' Function Name:GetMailBody
        ' Description :  获取邮件内容.
        ' Parameter : 
        ' Return : 
        *************************************************/
        public string GetMailBody()
        {
            // This stays null when the template is missing, so this body comes back null rather
            // than empty. MailLangAdapter.AdaptMail then turns that null into an empty string.
            string tpl = null;

            if (File.Exists(_modelFile))
            {
                lock (_modelFile)
                {
                    using (FileStream fs = File.Open(_modelFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            tpl = sr.ReadToEnd();
                            if (tpl != null)
                            {
                                // Every %server% marker receives the URL exactly as given, without
                                // encoding.
                                tpl = tpl.Replace("%server%", _url);
                            }
                        }
                    }
                }
            }

            return tpl;
        }
    }
}
