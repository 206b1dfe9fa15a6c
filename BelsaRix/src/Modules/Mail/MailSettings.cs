/*
 * Holds the mail pipeline for alerts, notifications and password resets. MailService queues alerts
 * per owner. On a five-minute timer, or at once for ERROR alerts, it passes the alerts each owner
 * has switched on to a fresh MailSender. MailSender loads SMTP settings from MailConfig.xml, or
 * else from the web.config smtp section. It asks MailAddresser for recipients and lets an
 * IMailEnveloper build subject and body. Both go through MailLangAdapter to replace $KEY$
 * placeholders in the account's language before sending over SSL. MailSettings supplies the
 * default per-type notify switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using BelsaRix.Config;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Mail.Envelope;
using MiraLin.Entity.Account;
using MiraLin.Entity.Log;
using MiraLin.Entity.Notification;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Threading;
using System.Timers;
using BelsaRix.Modules.Rule.Action;
using System.Reflection;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.I18n;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

namespace BelsaRix.Modules.Mail
{
    // 告警通知默认
    public class MailSettings
    {
        public MailSettings() { }

        /// <summary>
        /// A new list is built on every get, so callers may change the returned items freely. All
        /// four known alert types start enabled, each with the language key that describes it.
        /// </summary>
        public List<AlertNotify> DefaultAlertNotifys
        {
            get
            {
                List<AlertNotify> alertNotifys = new List<AlertNotify>();

                AlertNotify areyouThere = new AlertNotify(true, WarnType.AREYOU_THERE, "AT_TYPE_OFFLINE");
                AlertNotify addrConflict = new AlertNotify(true, WarnType.ADDR_CONFLICT, "AT_TYPE_CONFLICT");
                AlertNotify ctrlFail = new AlertNotify(true, WarnType.CTRL_FAIL, "AT_TYPE_CTRL_FAIL");
                AlertNotify regException = new AlertNotify(true, WarnType.REG_EXCEPTION, "AT_TYPE_REG_EXCEPTION");

                alertNotifys.Add(areyouThere);
                alertNotifys.Add(addrConflict);
                alertNotifys.Add(ctrlFail);
                alertNotifys.Add(regException);

                return alertNotifys;
            }
        }

        /// <summary>
        /// Appends a default entry for each alert type missing from notifyList, matching on Type
        /// only, and switches that entry off so a new type is not notified until enabled. For
        /// example, a list holding only AREYOU_THERE gains ADDR_CONFLICT, CTRL_FAIL and
        /// REG_EXCEPTION, all with IsNotify false. The list is changed in place.
        /// </summary>
        public void CompareFill(List<AlertNotify> notifyList)
        {
            List<AlertNotify> defaultList = this.DefaultAlertNotifys;

            foreach (AlertNotify defaultNotify in defaultList)
            {
                bool exist = false;

                foreach (AlertNotify notify in notifyList)
                {
                    if (defaultNotify.Type == notify.Type)
                    {
                        exist = true;
                        break;
                    }
                }

                if (!exist)
                {
                    defaultNotify.IsNotify = false;
                    notifyList.Add(defaultNotify);
                }
            }
        }

        /// <summary>
        /// Fills each entry's Description from its Lang key, passing an empty language argument. A
        /// null entity or a null or empty list is left alone.
        /// </summary>
        public void AlertNotifyTranslate(AlertNotifyEntity alertNotify)
        {
            if (alertNotify == null || alertNotify.NotifyList == null || alertNotify.NotifyList.Count == 0) return;

            foreach (AlertNotify notify in alertNotify.NotifyList)
            {
                notify.Description = LangHelper.GetLangByKey(null, notify.Lang, "");
            }
        }
    }

    // 邮件配置项
    public class MailConfig
    {
        /// <summary>
        /// File name only; GetSmtpSection combines it with the ServiceConfig directory.
        /// </summary>
        public const String CONFIG_FILE = "MailConfig.xml";

        public string FromAddress { get; set; }

        public SmtpDeliveryMethod DeliveryMethod { get; set; }

        public string Host { get; set; }

        public string UserName { get; set; }

        public string PassWord { get; set; }

        public int Port { get; set; }
    }

    // 邮件配置列表
    [Serializable]
    public class MailConfigList : BindingList<MailConfig>
    {
        /// <summary>
        /// Created once for the type and shared by Read and Write.
        /// </summary>
        static XmlSerializer serializer = new XmlSerializer(typeof(MailConfigList));

        /// <summary>
        /// Returns an empty list, never null, when the file does not exist, so callers can test
        /// Count alone.
        /// </summary>
        public static MailConfigList Read(String file)
        {
            MailConfigList result = null;
            if (File.Exists(file))
            {
                // The reader refuses DTDs and resolves no external resources, so the XML is parsed
                // only as the serialized list.
                using (Stream stream = File.OpenRead(file))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    result = (MailConfigList)serializer.Deserialize(reader);
                }
            }
            else
            {
                result = new MailConfigList();
            }

            return result;
        }

        /// <summary>
        /// Creates the target directory when needed. FileMode.Create then truncates any existing
        /// file before the list is written.
        /// </summary>
        public void Write(String file)
        {
            string path = Path.GetDirectoryName(file);

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            using (Stream stream = File.Open(file, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
    }

    // 邮件国际化适配器
    public class MailLangAdapter
    {
        /// <summary>
        /// The pattern is non-greedy, so "$A$ and $B$" yields two keys rather than one match
        /// running from the first $ to the last.
        /// </summary>
        private const string KEY_PATTERN = @"\$(.+?)\$";

        // 设置语言
        private string _lang = null;

        /*************************************************
        ' Function Name: MailLangAdapter
        ' Description :  构造函数.
        ' Parameter : 
        '		@lang	指定文字和国际化文件语言对应
        ' Return : 
        *************************************************/
        public MailLangAdapter(string lang)
        {
            // 若语言值为空, 则设置成日志默认语言
            if (lang == null || lang.Trim().Length == 0) lang = "zh-CN";
            _lang = lang;
        }

        /*************************************************
        ' Function Name:AdaptMail
        ' Description :   邮件是否含有国际化关键字, 如果有则转换成相应语言内容.
        ' Parameter : 
        '		@mailStr	邮件内容
        ' Return : Mail信息
        *************************************************/
        public string AdaptMail(string mailStr)
        {
            // Null or whitespace-only text becomes an empty string.
            if (mailStr == null || mailStr.Trim().Length == 0) return "";

            Regex regex = new Regex(KEY_PATTERN);
            MatchCollection mc = regex.Matches(mailStr);

            if (mc != null && mc.Count > 0)
            {
                // Matches are collected from the text before any replacement. Replace changes
                // every occurrence of a key, so a key that appears twice is translated on its
                // first match and the later match finds nothing left.
                foreach (Match mt in mc)
                {
                    // 翻译关键字
                    mailStr = mailStr.Replace(mt.Value, TranslateKey(mt.Value));
                }
            }

            return mailStr;
        }

        /*************************************************
        ' Function Name:TranslateKey
        ' Description :  根据指定关键字和语言获取相应内容.
        ' Parameter : 
        '		@key	关键字
        ' Return : 返回翻译过的文字
        *************************************************/
        private string TranslateKey(string key)
        {
            if (key == null || key.Trim().Length == 0) return "";

            // Every $ is stripped, so the match $AT_TYPE_OFFLINE$ looks up AT_TYPE_OFFLINE. If no
            // text is defined, that bare key is what appears in the mail.
            key = key.Replace("$", "");

            //读取语言文件
            string value = LangHelper.GetLangByKey(null, key, _lang);

            // 当未找到文件字段时, 直接返回Key值
            if (value == "undefined") value = key;

            return value;
        }
    }

    // 邮件寻址器
    public class MailAddresser
    {
        /// <summary>
        /// Used for each account lookup by id and for paging through child accounts.
        /// </summary>
        private AccountProxy _accountProxy = null;

        public MailAddresser()
        {
            _accountProxy = new AccountProxy();
        }

        /*************************************************
        ' Function Name:GetMailAddress
        ' Description :  告警邮件获取接收邮件的地址: 帐号自身邮件以及系统配置的管理员邮件.
        ' Parameter : 
        '		@accountId	指定获取帐号
        ' Return : 邮件地址列表
        *************************************************/
        public List<string> GetMailAddress(string accountId)
        {
            // A blank account id yields null, which the senders treat as having no recipients.
            if (accountId == null || accountId.Trim().Length == 0) return null;

            // 寻址结果容器
            List<string> addressList = new List<string>();
            // 获取告警寻址发件人
            string senderEmail = GetEmailByAccountId(accountId);
            // 获取监听帐号
            List<string> toAddrList = GetListenerEmails();

            // The account's own address comes first. Administrator addresses follow, skipping
            // blanks and any address already present by exact string match, so a copy differing
            // only in letter case is kept.
            if (senderEmail != null) addressList.Add(senderEmail);
            if (toAddrList != null && toAddrList.Count > 0)
            {
                foreach (string toAddr in toAddrList)
                {
                    if (toAddr == null || toAddr.Trim().Length == 0 || addressList.Contains(toAddr)) continue;
                    addressList.Add(toAddr);
                }
            }

            return addressList;
        }

        /*************************************************
        ' Function Name:GetNotifyMailAddress
        ' Description :  目标通知邮件寻址器, 根据NotifyEntity给予的自定义属性寻址.
        ' Parameter : 
        '		@notify 目标通知实体类
        ' Return : 邮件地址列表
        *************************************************/
        public List<string> GetNotifyMailAddress(NotifyEntity notify)
        {
            // A null notification or a blank audience returns null.
            if (notify == null) return null;

            string audience = notify.Audience;

            if (audience == null || audience.Trim().Length == 0) return null;

            List<string> dstAccountIdList = new List<string>();

            // An audience containing the text All anywhere sends to every child account of the
            // notification's owner instead of a listed set.
            if(audience.Contains("All"))
            {
                int count = 0;
                List<AccountEntity> accountList = new List<AccountEntity>();
                List<AccountEntity> batchAccountList = null;

                do
                {
                    // count rises by one per call, and the loop goes on only while a batch holds
                    // exactly 100 accounts. For example, 250 accounts arrive as 100, 100 and 50
                    // over three calls. A batch that is null or smaller ends the paging.
                    batchAccountList = _accountProxy.GetAccountsByParentId(notify.OwnerId, count, null, null);
                    if (batchAccountList != null) accountList.AddRange(batchAccountList);
                    count++;
                } while (batchAccountList != null && batchAccountList.Count == 100);

                if(accountList != null && accountList.Count > 0)
                {
                    foreach(AccountEntity account in accountList)
                    {
                        dstAccountIdList.Add(account.IdString);
                    }
                }
            }
            else
            {
                // 获取目标发送帐号列表
                string[] audienceArray = audience.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // Ids are split on commas with empty entries dropped but are not trimmed, so "a,
                // b" yields " b" with its leading space.
                if (audienceArray != null && audienceArray.Length > 0) dstAccountIdList = audienceArray.ToList();
            }

            // Accounts without an email are skipped and no duplicate check is made. The result may
            // be an empty list, while having no ids at all gives null.
            if (dstAccountIdList.Count > 0)
            {
                List<string> dstEmailList = new List<string>();

                foreach (string accountId in dstAccountIdList)
                {
                    // 获取邮箱值
                    string email = GetEmailByAccountId(accountId);
                    if (email != null && email.Trim().Length > 0) dstEmailList.Add(email);
                }

                return dstEmailList;
            }

            return null;
        }
        
        /*************************************************
        ' Function Name:GetListenerEmails
        ' Description :  获取监听邮箱, 读取系统配置中的管理员邮箱.
        ' Parameter : 
        ' Return : 
        *************************************************/
        private List<string> GetListenerEmails()
        {
            List<string> emailList = new List<string>();

            // Reads the system configuration file on every call and uses its first entry, which
            // must exist.
            SystemConfigList config = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);

            if(config[0].AdministratorEmails != null && config[0].AdministratorEmails.AdminEmailList != null && config[0].AdministratorEmails.AdminEmailList.Count > 0)
            {
                foreach(AdministratorEmail adminEmail in config[0].AdministratorEmails.AdminEmailList)
                {
                    // Each address is added as stored, blanks included; GetMailAddress filters
                    // those out.
                    emailList.Add(adminEmail.Email);
                }
            }

            return emailList;
        }

        private string GetEmailByAccountId(string accountId)
        {
            if (accountId == null || accountId.Trim().Length == 0) return null;

            // Returns null for an unknown account; a known account's Email may itself be null or
            // blank.
            AccountEntity account = _accountProxy.GetAccountById(accountId);

            if (account != null)
            {
                return account.Email;
            }

            return null;
        }
    }

    // 邮件发送器
    public class MailSender
    {
        // 邮箱配置
        private SmtpSection _smtpSection = null;

        // 邮件装载者
        private  IMailEnveloper _mailEnveloper = null;

        // 设置寻址器
        private MailAddresser _mailAddresser = null;

        // 目标邮件地址集
        private List<string> _dstMailList = null;

        /*************************************************
        ' Function Name: MailSender
        ' Description :  构造函数.
        ' Parameter : 
        ' Return : 
        *************************************************/
        public MailSender()
        {
            // Settings are read once when the sender is created. The alert, notify and
            // device-exception methods return false when no section was found.
            _smtpSection = GetSmtpSection();

            _mailAddresser = new MailAddresser();
        }

        /*************************************************
        ' Function Name:SendAlertMessage
        ' Description :  邮件服务发送邮件.
        ' Parameter : 
        '		@alertList 告警列表
        '		@level 告警级别
        ' Return : bool-true:发送成功; false:发送失败;
        *************************************************/
        public bool SendAlertMessage(List<AlertEntity> alertList, AlertLevel level)
        {
            // Recipients and language come from the owner of the first alert, so the list is
            // expected to belong to one owner, as MailService queues it.
            if (alertList == null || alertList.Count == 0) return false;

            // 获取发送邮件的SmtpSection对象
            if (_smtpSection == null) return false;

            // 获取接收邮件寻址器
            _dstMailList = _mailAddresser.GetMailAddress(alertList[0].OwnerId);
            // With no recipient, the method returns false before any template is read.
            if (_dstMailList == null || _dstMailList.Count == 0) return false;

            // 设置邮件装载者
            _mailEnveloper = new HtmlMailEnveloper(alertList);

            // 获取发送邮件帐号语言
            string lang = GetAccountLang(alertList[0].OwnerId);

            // 发送邮件
            return SendSMTPMessage(_mailEnveloper.GetMailSubject(alertList[0].Level), _mailEnveloper.GetMailBody(), lang);
        }

        /*************************************************
        ' Function Name:SendNotifyMessage
        ' Description :  发送通知邮件.
        ' Parameter : 
        '		@notify 目标通知实体类
        ' Return : 
        *************************************************/
        public bool SendNotifyMessage(NotifyEntity notify)
        {
            if (notify == null) return false;

            // 获取发送邮件的SmtpSection对象
            if (_smtpSection == null) return false;

            // 获取接收邮件寻址器
            _dstMailList = _mailAddresser.GetNotifyMailAddress(notify);
            if (_dstMailList == null || _dstMailList.Count == 0) return false;

            // 设置邮件装载者
            _mailEnveloper = new NotifyMailEnveloper(notify);

            // 获取发送邮件帐号语言
            string lang = GetAccountLang(notify.OwnerId);

            // 发送邮件
            return SendSMTPMessage(_mailEnveloper.GetMailSubject(AlertLevel.WARN), _mailEnveloper.GetMailBody(), lang);
        }

        /*************************************************
        ' Function Name:SendDeviceExceptionMessage
        ' Description :  设备异常邮件.
        ' Parameter : 
        '		@groupAlertList 组告警集
        ' Return : 
        *************************************************/
        public bool SendDeviceExceptionMessage(List<GroupAlert> groupAlertList)
        {
            // The first group's alert list must be non-null. Its first alert's owner decides
            // recipients and language, and that alert's level is passed for the subject.
            if (groupAlertList == null || groupAlertList.Count == 0 || groupAlertList[0].AlertList == null) return false;

            // 获取发送邮件的SmtpSection对象
            if (_smtpSection == null) return false;

            // 获取接收邮件寻址器
            _dstMailList = _mailAddresser.GetMailAddress(groupAlertList[0].AlertList[0].OwnerId);
            if (_dstMailList == null || _dstMailList.Count == 0) return false;

            // 设置邮件装载者
            _mailEnveloper = new DeviceExceptionMailEnveloper(groupAlertList);

            // 获取发送邮件帐号语言
            string lang = GetAccountLang(groupAlertList[0].AlertList[0].OwnerId);

            // 发送邮件
            return SendSMTPMessage(_mailEnveloper.GetMailSubject(groupAlertList[0].AlertList[0].Level), _mailEnveloper.GetMailBody(), lang);
        }

        /*************************************************
        ' Function Name:SendResetPwdMessage
        ' Description :  发送重置密码邮件.
        ' Parameter : 
        '		@url	目标地址
        '		@email	目标邮箱
        '		@lang	语言
        ' Return : 
        *************************************************/
        public bool SendResetPwdMessage(string url, string email, string lang)
        {
            // Reset mails bypass MailAddresser: the one given address is the whole recipient list,
            // and a blank language falls back to zh-CN.
            if (url == null || url.Trim().Length == 0) return false;
            if (email == null || email.Trim().Length == 0) return false;

            // 该功能不需要寻址器
            if (lang == null || lang.Trim().Length == 0) lang = "zh-CN";
            // 目标列表
            _dstMailList = new List<string>()
            {
               email
            };

            // 设置邮件内容工厂
            _mailEnveloper = new ResetPwdMailEnveloper(url);

            // The subject level is fixed at INFO, which ResetPwdMailEnveloper does not use.
            return SendSMTPMessage(_mailEnveloper.GetMailSubject(AlertLevel.INFO), _mailEnveloper.GetMailBody(), lang);
        }

        /*************************************************
        ' Function Name:SendSMTPMessage
        ' Description :  SMTP发送邮件.
        ' Parameter : 
        '		@subject	邮件标题
        '		@body		邮件内容
        '		@lang		邮件语言
        ' Return : True-发送成功; False-发送失败
        *************************************************/
        private bool SendSMTPMessage(string subject, string body, string lang)
        {
            // initialize Message Language Adapter
            MailLangAdapter mailLangAdapter = new MailLangAdapter(lang);

            // Adapt subject and body
            subject = mailLangAdapter.AdaptMail(subject);
            // Subject and body are translated into the same language before the message is built.
            body = mailLangAdapter.AdaptMail(body);

            MailMessage message = new MailMessage();

            // The sender address comes from the SMTP section: either FromAddress from
            // MailConfig.xml or the from attribute in web.config.
            message.From = new MailAddress(_smtpSection.From);
            message.Subject = subject;
            message.Body = body;

            // UTF-8 for subject and body keeps translated non-ASCII text intact. The body is
            // marked as HTML because every enveloper template is HTML.
            message.SubjectEncoding = System.Text.Encoding.UTF8;
            message.BodyEncoding = System.Text.Encoding.UTF8;
            message.IsBodyHtml = true;

            //被邮件接收者, 可以添加多个
            bool ret = false;
            // All recipients go on one message in the To field, so each sees the others. ret
            // records whether any usable address was added.
            foreach (string dstAddress in _dstMailList)
            {
                if (dstAddress == null || dstAddress.Trim().Length == 0) continue;
                message.To.Add(new MailAddress(dstAddress));

                ret = true;
            }

            // 没有目标邮件地址 直接返回
            if (!ret) return false;

            // A new client is configured for each message, with SSL always on and explicit
            // credentials from the section rather than the process's default credentials.
            SmtpClient smtpClient = new SmtpClient(_smtpSection.Network.Host);

            // 是否使用凭证
            smtpClient.UseDefaultCredentials = false;
            smtpClient.EnableSsl = true;
            //  授权凭证
            smtpClient.Credentials = new NetworkCredential(_smtpSection.Network.UserName, _smtpSection.Network.Password);
            // 发送邮件的方法
            smtpClient.DeliveryMethod = _smtpSection.DeliveryMethod;
            // With MailConfig.xml this is the integer Port setting; with web.config it is the
            // network element's port.
            smtpClient.Port = Convert.ToInt32(_smtpSection.Network.Port);

            // Only the send itself is guarded. A failure is written to the trace log with its
            // inner exception, source and stack, and reported as false, which MailService treats
            // as a reason to keep the alerts queued.
            try
            {
                // 发送电子邮件
                smtpClient.Send(message);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Trace("SendMail", "Error: " + ex.Message + Environment.NewLine
                        + "［InnerException］" + ex.InnerException + Environment.NewLine
                        + "［Source］" + ex.Source + Environment.NewLine
                        + "［TargetSite］" + ex.TargetSite + Environment.NewLine
                        + "［StackTrace］" + ex.StackTrace, LogType.INFO);
                return false;
            }
        }

        /*************************************************
        ' Function Name:GetAccountLang
        ' Description : 获取帐号的语言.
        ' Parameter : 
        ' Return : 返回账号语言
        *************************************************/
        private string GetAccountLang(string userId)
        {
            // The current thread's UI culture name is the fallback. It is used when the id is
            // blank, the account is unknown or its LastLang is blank.
            string lang = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            if (userId == null || userId.Trim().Length == 0) return lang;

            AccountProxy accountProxy = new AccountProxy();

            AccountEntity account = accountProxy.GetAccountById(userId);

            if (account != null)
            {
                if (account.LastLang != null && account.LastLang.Trim().Length > 0) return account.LastLang;
            }

            return lang;
        }

        /*************************************************
        ' Function Name:GetSmtpSection
        ' Description : 获取Smtp配置. 
        ' Parameter : 
        ' Return : SmtpSection
        *************************************************/
        private SmtpSection GetSmtpSection()
        {
            SmtpSection result = null;

            FileModel fileModel = new FileModel(null, "ServiceConfig");
            // MailConfig.xml in the ServiceConfig directory wins when it holds at least one entry,
            // and only its first entry is used. A missing file reads as an empty list.
            MailConfigList config = MailConfigList.Read(Path.Combine(fileModel.CurrentDir, MailConfig.CONFIG_FILE));

            if (config != null && config.Count > 0)
            {
                MailConfig mailConfig = config[0];
                
                result = new SmtpSection();
                result.From = mailConfig.FromAddress;
                result.DeliveryMethod = mailConfig.DeliveryMethod;
                result.Network.Host = mailConfig.Host;
                result.Network.UserName = mailConfig.UserName;
                result.Network.Password = mailConfig.PassWord;
                result.Network.Port = mailConfig.Port;
            }

            // 获取Web.config配置
            if (result == null)
            {
                // Falls back to the smtp element under mailSettings in web.config. The as cast
                // gives null when that section is absent or of another type.
                result = WebConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
            }

            return result;
        }
    }

    // 邮件服务类
    public class MailService : StatusMonitor
    {
        /// <summary>
        /// INFO-only queues are sent on every second tick; see HandleAlert.
        /// </summary>
        private const int INTERVAL = 5 * 60 * 1000; // 告警5分钟发送一次: 单位：毫秒

        private static MailService _mailService = null;

        /// <summary>
        /// Creates the single instance on the first call. Instance returns null until then.
        /// </summary>
        public static MailService GetInstance()
        {
            _mailService = _mailService ?? new MailService();
            return _mailService;
        }

        public static MailService Instance
        {
            get { return _mailService; }
        }

        // 告警信息集 Key[OwnerId];
        private Dictionary<string, List<AlertEntity>> _alertDict = null;
        private System.Timers.Timer _timer = null;
        /// <summary>
        /// Counts only the ticks that found queued alerts; its parity decides when INFO-only queues
        /// are sent.
        /// </summary>
        private int _countTime = 0;
        /// <summary>
        /// Set by ForceStart and cleared by ForceStop or when the timer is disposed.
        /// </summary>
        private bool _isRunning = false;

        /*************************************************
        ' Function Name: MailService
        ' Description :  构造函数.
        ' Parameter : 
        ' Return : 
        *************************************************/
        private MailService()
        {
            _alertDict = new Dictionary<string, List<AlertEntity>>();
            // The timer is not started here; ForceStart does that. AutoReset keeps its default of
            // true, so it fires repeatedly.
            _timer = new System.Timers.Timer();
            _timer.Interval = INTERVAL;
            _timer.Elapsed += new ElapsedEventHandler(HandleAlert);
            _timer.Disposed += (object sender, EventArgs e) => {
                _isRunning = false;
            };
        }

        /*************************************************
        ' Function Name:AddAlerts
        ' Description :  任务控制器调用, 外部推送告警信息.
        ' Parameter : 
        '		@alertList	告警列表 
        ' Return : 
        *************************************************/
        public void AddAlerts(List<AlertEntity> alertList)
        {
            if (alertList == null || alertList.Count == 0) return;

            foreach (AlertEntity alert in alertList)
            {
                AddAlert(alert);
            }
        }

        /*************************************************
        ' Function Name:AddAlert
        ' Description :  任务控制器调用, 外部推送告警信息, 错误级别的告警立即发送.
        ' Parameter : 
        '		@alert	告警
        ' Return : 
        *************************************************/
        public void AddAlert(AlertEntity alert)
        {
            // Alerts without an owner are dropped, since the owner is the queue key.
            if (alert == null || alert.OwnerId == null) return;

            lock (_alertDict)
            {
                // 存在Key值
                if (_alertDict.Keys != null && _alertDict.Keys.Contains(alert.OwnerId)) _alertDict[alert.OwnerId].Add(alert);
                else _alertDict.Add(alert.OwnerId, new List<AlertEntity>() { alert });

                // 强制使该级别为高级别以实时发送邮件
                if (alert.Level == AlertLevel.ERROR)
                {
                    // An ERROR alert flushes its owner's whole queue at once, not just itself,
                    // passing a copy of the list. On success the owner's entry is removed; on
                    // failure it stays for the timer. The send runs while the lock is held, so
                    // other adds and ticks wait for it.
                    if (Send(AlertLevel.ERROR, _alertDict[alert.OwnerId].ToList())) _alertDict.Remove(alert.OwnerId);
                }
            }
        }

        /*************************************************
        ' Function Name:UnbindAlert
        ' Description :  解绑告警.
        ' Parameter : 
        '		@ownerId	所属人.
        '		@mac	    设备mac地址.
        '		@createTime	    告警时间
        ' Return : 
        *************************************************/
        public void UnbindAlert(string ownerId, string mac, string createTime)
        {
            // Removes the first queued alert of the owner that matches both MAC and creation time.
            // Nothing happens when no such alert is queued.
            AlertEntity bindAlert = GetAlert(ownerId, mac, createTime);
            if (bindAlert == null) return;

            lock (_alertDict)
            {
                _alertDict[ownerId].Remove(bindAlert);
            }
        }

        /*************************************************
        ' Function Name: GetAlert
        ' Description :  外部获取指定告警
        ' Parameter : 
        '		@ownerId  所属人
        '		@mac	    设备mac地址.
        '		@createTime	    告警时间
        ' Return : AlertEntity
        *************************************************/
        private AlertEntity GetAlert(string ownerId, string mac, string createTime)
        {
            if (ownerId == null || ownerId.Trim().Length == 0) return null;

            List<AlertEntity> ownerAlertList;
            if (!_alertDict.TryGetValue(ownerId, out ownerAlertList)) return null;

            // Uses exact string equality on MAC and time. If several alerts match, the first in
            // queue order is returned.
            List<AlertEntity> alertList = ownerAlertList.Where(item => (item.Mac == mac && item.CreateTime == createTime)).ToList();

            if (alertList != null && alertList.Count > 0) return alertList[0];

            return null;
        }

        /*************************************************
        ' Function Name:HandleAlert
        ' Description :  处理告警事件, 发送告警邮件, 若失败则保留待重发
        ' Parameter : 
        '		@sender
        '		@e
        ' Return : 
        *************************************************/
        private void HandleAlert(object sender, ElapsedEventArgs e)
        {
            // A tick with nothing queued returns without counting, so the counter advances only
            // while alerts are waiting.
            if (_alertDict == null || _alertDict.Count == 0) return;

            // 告警时间++
            _countTime++;

            lock (_alertDict)
            {
                // Owners whose mail failed, or whose INFO turn has not come, are gathered here and
                // become the new queue; owners that were sent drop out.
                Dictionary<string, List<AlertEntity>> dict = new Dictionary<string, List<AlertEntity>>();

                foreach (KeyValuePair<string, List<AlertEntity>> kvp in _alertDict)
                {
                    // 告警级别
                    AlertLevel level = GetTopLevel(kvp.Value);

                    // 低级别需10分钟发一次, 
                    if (level == AlertLevel.INFO)
                    {
                        // An owner whose top level is INFO is sent only on even counts, that is on
                        // every second non-empty tick, about ten minutes apart. Higher levels go
                        // on every tick.
                        if (_countTime % 2 == 0)
                        {
                            // Send gets a copy, so the list kept for retry is the queued list
                            // itself.
                            if (!Send(level, kvp.Value.ToList())) dict.Add(kvp.Key, kvp.Value);
                        }
                        else dict.Add(kvp.Key, kvp.Value);
                    }
                    else
                    {
                        if (!Send(level, kvp.Value.ToList())) dict.Add(kvp.Key, kvp.Value);
                    }
                }

                // The dictionary is refilled in place rather than replaced, because it is also the
                // lock object shared with AddAlert and UnbindAlert.
                _alertDict.Clear();
                foreach (KeyValuePair<string, List<AlertEntity>> kvp in dict) _alertDict.Add(kvp.Key, kvp.Value);
            }

            // 重制告警时间为0
            if (_countTime == 100) _countTime = 0;
        }

        /*************************************************
        ' Function Name:GetTopLevel
        ' Description :  获取该告警列表中告警等级最高的级别.
        ' Parameter : 
        '		@alertList 告警列表
        ' Return : 
        *************************************************/
        private AlertLevel GetTopLevel(List<AlertEntity> alertList)
        {
            // Compares AlertLevel by its numeric order, starting from INFO, so a null or empty
            // list reports INFO.
            if (alertList == null) return AlertLevel.INFO;

            AlertLevel level = AlertLevel.INFO;

            foreach (AlertEntity alert in alertList)
            {
                if (alert.Level > level) level = alert.Level;
            }

            return level;
        }

        /*************************************************
        ' Function Name:Send
        ' Description : 发送邮件, 不包括推送告警. 
        ' Parameter : 
        '		@level 告警级别
        '		@alertList 告警列表
        ' Return : 
        *************************************************/
        private bool Send(AlertLevel level, List<AlertEntity> alertList)
        {
            // The owner whose notify settings are loaded is taken from the first alert, matching
            // MailService's per-owner lists.
            if (alertList == null || alertList.Count == 0) return false;

            List<AlertEntity> notifyAlertList = new List<AlertEntity>();

            AlertNotifyProxy proxy = new AlertNotifyProxy();

            // 获取告警通知列表
            AlertNotifyEntity alertNotify = proxy.GetAlertNotifyByOwnerId(alertList[0].OwnerId);

            // An alert is kept when a notify entry of its type is switched on. Owners with no
            // settings, or an empty list, get nothing mailed and their alerts count as handled.
            if (alertNotify != null && alertNotify.NotifyList != null && alertNotify.NotifyList.Count > 0)
            {
                foreach (AlertEntity alert in alertList)
                {
                    foreach (AlertNotify notify in alertNotify.NotifyList)
                    {
                        // 过滤需要告警的内容
                        if (alert.Type == notify.Type && notify.IsNotify)
                        {
                            notifyAlertList.Add(alert);
                            break;
                        }
                    }
                }
            }

            // 没有需要通知的告警, 视为已处理
            if (notifyAlertList.Count == 0) return true;

            // A new MailSender for each send rereads the SMTP settings, so a change to
            // MailConfig.xml takes effect on the next send.
            MailSender sender = new MailSender();

            return sender.SendAlertMessage(notifyAlertList, level);
        }

        public bool InRunning()
        {
            return _isRunning;
        }

        /// <summary>
        /// Starts the timer only when not already marked running and returns the running flag.
        /// </summary>
        public bool ForceStart()
        {
            if (_timer != null && !_isRunning)
            {
                _timer.Start();
                _isRunning = true;
            }

            return _isRunning;
        }

        public bool ForceStop()
        {
            // Stops the timer and clears the flag, returning true even when the timer had never
            // been started.
            if (_timer != null)
            {
                _timer.Stop();
                _isRunning = false;
            }

            return !_isRunning;
        }

        public ModuleStatus ReportStatus()
        {
            ModuleStatus status = new ModuleStatus();
            status.ClassName = MethodBase.GetCurrentMethod().DeclaringType.FullName;
            status.ModuleName = LangHelper.GetLangByKey(null, "HS_SRV_MAIL", "");
            status.Enable = _isRunning;
            // Counts owners with queued alerts, not individual alerts.
            status.PendingSize = _alertDict == null ? 0 : _alertDict.Count;

            return status;
        }
    }
}
