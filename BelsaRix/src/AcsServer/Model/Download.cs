/*
 * Models the Download RPC, which tells a device to fetch a file. Its properties map one-to-one
 * onto ten child elements of the cwmp:Download body. AddField2Body writes them all in a fixed
 * order, with numbers as decimal text, and ParseBody2Filed reads each one back, parsing FileSize
 * and DelaySeconds as integers. The FT_ constants are file-type strings meant for FileType.
 */
using System;
using System.Xml;
namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// 固件升级结构体
    /// </summary>
    public class Download:AbstractMethod
    {
        /// <summary>
        /// These strings are written verbatim into the FileType element; nothing checks that
        /// FileType is one of them.
        /// </summary>
        public const String FT_FIRMWARE = "1 Firmware Upgrade Image";
        public const String FT_WEBCONTENT = "2 Web Content";
        public const String FT_CONFIG = "3 Vendor Configuration File";
        public const String FT_CRE = "X 010001 Certificate File";
        public const String FT_PIC = "X 010001 Background File";
        public const String FT_PB = "X 010001 Phonebook";

        /// <summary>
        /// Element names used for both writing and reading. The element order in the message comes
        /// from the AppendChild calls below, not from this list.
        /// </summary>
        private const String COMMAND_KEY = "CommandKey";
        private const String FILE_TYPE = "FileType";
        private const String URL = "URL";
        private const String USERNAME = "Username";
        private const String PASSWORD = "Password";
        private const String FILE_SIZE = "FileSize";
        private const String TARGET_FILE_NAME = "TargetFileName";
        private const String DELAY_SECONDS = "DelaySeconds";
        private const String SUCCESS_URL = "SuccessURL";
        private const String FAILURE_URL = "FailureURL";

        /// <summary>
        /// 重要标记号
        /// </summary>
        public string CommandKey { get; set; }
        /// <summary>
        /// 下载类型
        /// </summary>
        public string FileType { get; set; }
        /// <summary>
        /// 链接URL
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        public string PassWord { get; set; }
        /// <summary>
        /// 对应文件名
        /// </summary>
        public string TargetFileName { get; set; }
        /// <summary>
        /// 升级目标URL
        /// </summary>
        public String SuccessURL { get; set; }
        /// <summary>
        /// 升级失败目标URL
        /// </summary>
        public String FailureURL { get; set; }
        /// <summary>
        /// 文件大小
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// 延时命令
        /// </summary>
        public int DelaySeconds { get; set; }

        /// <summary>
        /// Every field starts empty or zero, so a request built from this constructor writes every
        /// element, with "0" for FileSize and DelaySeconds.
        /// </summary>
        public Download()
        {
            MethodName = "Download";
            CommandKey = "";
            FileType = "";
            Url = "";
            UserName = "";
            PassWord = "";
            TargetFileName = "";
            SuccessURL = "";
            FailureURL = "";
            FileSize = 0L;
            DelaySeconds = 0;
        }

        /// <summary>
        /// 创建下载任务
        /// </summary>
        /// <param name="commandKey">指令码</param>
        /// <param name="url">文件URL</param>
        /// <param name="fileType">下载文件类型</param>
        public Download(string commandKey, string url, string fileType)
        {
            MethodName = "Download";
            CommandKey = commandKey;
            Url = url;
            FileType = fileType;
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            #region Add 信息
            XmlElement commandKey = soapMessageModel.CreateElement(COMMAND_KEY);
            commandKey.InnerText = CommandKey;

            XmlElement fileType = soapMessageModel.CreateElement(FILE_TYPE);
            fileType.InnerText = FileType;

            XmlElement url = soapMessageModel.CreateElement(URL);
            url.InnerText = Url;

            XmlElement userName = soapMessageModel.CreateElement(USERNAME);
            userName.InnerText = UserName;

            XmlElement passWord = soapMessageModel.CreateElement(PASSWORD);
            passWord.InnerText = PassWord;

            XmlElement fileSize = soapMessageModel.CreateElement(FILE_SIZE);
            // The value is written as plain decimal text with no unit conversion; for example,
            // 1048576 becomes "1048576".
            fileSize.InnerText = FileSize.ToString();

            XmlElement targetFileName = soapMessageModel.CreateElement(TARGET_FILE_NAME);
            targetFileName.InnerText = TargetFileName;

            XmlElement delaySeconds = soapMessageModel.CreateElement(DELAY_SECONDS);
            delaySeconds.InnerText = DelaySeconds.ToString();

            XmlElement successURL = soapMessageModel.CreateElement(SUCCESS_URL);
            successURL.InnerText = SuccessURL;

            XmlElement failureURL = soapMessageModel.CreateElement(FAILURE_URL);
            failureURL.InnerText = FailureURL;

            #endregion

            // Children go into the message in this order: CommandKey, FileType, URL, Username,
            // Password, FileSize, TargetFileName, DelaySeconds, SuccessURL, FailureURL. Reordering
            // these calls changes the message.
            body.AppendChild(commandKey);
            body.AppendChild(fileType);
            body.AppendChild(url);
            body.AppendChild(userName);
            body.AppendChild(passWord);
            body.AppendChild(fileSize);
            body.AppendChild(targetFileName);
            body.AppendChild(delaySeconds);
            body.AppendChild(successURL);
            body.AppendChild(failureURL);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            #region GetRequestChildElement
            // Each of the ten elements must be a direct unprefixed child. A missing one throws
            // NullReferenceException and leaves the properties read before it already updated.
            CommandKey = GetRequestChildElement(body, COMMAND_KEY).InnerText;
            FileType = GetRequestChildElement(body, FILE_TYPE).InnerText;
            Url = GetRequestChildElement(body, URL).InnerText;
            UserName = GetRequestChildElement(body, USERNAME).InnerText;
            PassWord = GetRequestChildElement(body, PASSWORD).InnerText;
            // Int64.Parse throws FormatException on empty or non-numeric text and
            // OverflowException beyond the long range; DelaySeconds below follows the same rules
            // for int.
            FileSize = Int64.Parse(GetRequestChildElement(body, FILE_SIZE).InnerText);
            TargetFileName = GetRequestChildElement(body, TARGET_FILE_NAME).InnerText;
            DelaySeconds = Int32.Parse(GetRequestChildElement(body, DELAY_SECONDS).InnerText);
            SuccessURL = GetRequestChildElement(body, SUCCESS_URL).InnerText;
            FailureURL = GetRequestChildElement(body, FAILURE_URL).InnerText;
            #endregion

        }
    }
}
