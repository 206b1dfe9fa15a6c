/*
 * Writes and reads the body of a SOAP method call that carries a data type, an on or off status, a
 * URL and a user name and password for an upload. It overrides two hooks of AbstractMethod:
 * AddField2Body turns the five properties into child elements of an outgoing body, and
 * ParseBody2Filed fills the same properties from an incoming body. The properties are the state
 * shared by both directions, and the element-name constants keep writing and reading matched.
 */
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// 7.2 DataUpload
    /// </summary>
    public class DataUpload : AbstractMethod
    {
        /// <summary>
        /// Copied into MethodName by the constructor, so every instance built through it reports
        /// this method name.
        /// </summary>
        private const string METHOD_NAME = "X_SYLARA_COM_DataUpload";

        /// <summary>
        /// 数据类型--包抓取
        /// </summary>
        public const string FT_CONFIG = "1 Packet Capture";

        /// <summary>
        /// 数据类型--设备日志
        /// </summary>
        public const string FT_LOG = "2 Device Log";

        #region 参数字段
        /// <summary>
        /// 	1：表示上传包抓取文件
        ///   2：表示上传设备日志文件
        /// </summary>
        private const string DATA_TYPE = "DataType";
        /// <summary>
        /// Each constant names an element both when writing and when reading, so renaming one
        /// changes both sides together.
        /// </summary>
        private const string STATUS = "Status";
        private const string URL = "URL";
        private const string USERNAME = "Username";
        private const string PASSWORD = "Password";

        /// <summary>
        /// 数据类型
        /// </summary>
        public string DataType { get; set; }
        /// <summary>
        /// 操作开启或关闭
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// URL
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

        #endregion

        /// <summary>
        /// The status becomes "True" or "False" through bool.ToString. Url, UserName and PassWord
        /// start as empty strings, so their elements are written with empty text until a caller
        /// sets them.
        /// </summary>
        public DataUpload(string dataType, bool status)
        {
            MethodName = METHOD_NAME;
            DataType = dataType;
            Status = status.ToString();
            Url = "";
            UserName = "";
            PassWord = "";
        }

        protected override void AddField2Body(XmlElement body, SoapMessageModel soapMessageModel)
        {
            // Elements are created through soapMessageModel, not a separate document, so they can
            // be appended to its body.
            XmlElement dataTypeEle = soapMessageModel.CreateElement(DATA_TYPE);
            dataTypeEle.InnerText = DataType;
            XmlElement statusEle = soapMessageModel.CreateElement(STATUS);
            statusEle.InnerText = Status;
            XmlElement urlEle = soapMessageModel.CreateElement(URL);
            urlEle.InnerText = Url;
            XmlElement userNameEle = soapMessageModel.CreateElement(USERNAME);
            userNameEle.InnerText = UserName;
            XmlElement passWordEle = soapMessageModel.CreateElement(PASSWORD);
            passWordEle.InnerText = PassWord;

            // Children are appended in a fixed order: DataType, Status, URL, Username, Password.
            body.AppendChild(dataTypeEle);
            body.AppendChild(statusEle);
            body.AppendChild(urlEle);
            body.AppendChild(userNameEle);
            body.AppendChild(passWordEle);
        }

        protected override void ParseBody2Filed(XmlElement body, SoapMessageModel soapMessageModel)
        {
            // Each value is looked up by element name, so the order of children in the incoming
            // body does not matter here. Status is kept as received text and is not turned back
            // into a bool.
            DataType = GetRequestChildElement(body, DATA_TYPE).InnerText;
            Status = GetRequestChildElement(body, STATUS).InnerText;
            Url = GetRequestChildElement(body, URL).InnerText;
            UserName = GetRequestChildElement(body, USERNAME).InnerText;
            PassWord = GetRequestChildElement(body, PASSWORD).InnerText;
        }
    }
}
