using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace BelsaRix.Maintain.Ssl
{
    /// <summary>
    /// SSL配置类
    /// </summary>
    [Serializable]
    public class SslConfig
    {
        /// <summary>
        /// SSL证书颁发周期
        /// </summary>
        private const int SLL_VALIDITY = 90;

        /// <summary>
        /// SSL配置文件路径
        /// </summary>
        public static string SSL_CONFIG_FILE = System.Web.HttpRuntime.AppDomainAppPath.ToString()+ "ExtKits/Acme/SslConfig.xml";

        /// <summary>
        /// Web域名
        /// </summary>
        public string WebDomain { get; set; }

        /// <summary>
        /// 网站根路径
        /// </summary>
        public string WebRoot { get; set; }

        /// <summary>
        /// 邮箱地址
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// 是否自动更新
        /// </summary>
        public bool AutoRenew { get; set; }
        
        /// <summary>
        /// 续订有效天数
        /// </summary>
        public int ValidityDay { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public SslConfig()
        {
            // The default of 90 days is kept unless the stored XML gives another value.
            ValidityDay = SLL_VALIDITY;
        }
    }

    /// <summary>
    /// SSL配置集合
    /// </summary>
    [Serializable]
    public class SslConfigList:System.ComponentModel.BindingList<SslConfig>
    {
        // Save the serializer to avoid repeated (slow) serializer creation
        static XmlSerializer serializer = new XmlSerializer(typeof(SslConfigList));

        // Perform an XML serialization read - deserializing a config list from a file 
        // and return an instance of the list.

        /// <summary>
        /// 读取
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static SslConfigList Read(string file)
        {
            SslConfigList obj;
            // A missing file gives an empty list, while a malformed file throws from Deserialize.
            if (File.Exists(@file))
            {
                using (Stream stream = File.OpenRead(@file))
                {
                    obj = (SslConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                obj = new SslConfigList();
            }
            return obj;
        }

        // Perform an XML serialization write - serializing an object to an XML file

        /// <summary>
        /// 写入
        /// </summary>
        /// <param name="file"></param>
        public void Write(string file)
        {
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // FileMode.Create truncates the file first, so the whole list is replaced and nothing
            // is appended.
            using (Stream stream = File.Open(@file, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
    }

    /// <summary>
    /// SSL续订配置类
    /// </summary>
    [Serializable]
    public class RenewConfig
    {
        /// <summary>
        /// 续订配置文件路径
        /// </summary>
        public static string RENEW_CONFIG_FILE = System.Web.HttpRuntime.AppDomainAppPath.ToString() + "ExtKits/Acme/RenewConfig.xml";

        /// <summary>
        /// 续订允许持有有效天数
        /// </summary>
        public int ValidityDay { get; set; }

        /// <summary>
        /// 续订时间
        /// </summary>
        public string LastRenewDate { get; set; }
    }

    /// <summary>
    /// SSL续订配置集合
    /// </summary>
    [Serializable]
    public class RenewConfigList : System.ComponentModel.BindingList<RenewConfig>
    {
        // Save the serializer to avoid repeated (slow) serializer creation
        static XmlSerializer serializer = new XmlSerializer(typeof(RenewConfigList));

        // Perform an XML serialization read - deserializing a config list from a file 
        // and return an instance of the list.

        /// <summary>
        /// 读取
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static RenewConfigList Read(string file)
        {
            RenewConfigList obj;
            if (File.Exists(@file))
            {
                using (Stream stream = File.OpenRead(@file))
                {
                    obj = (RenewConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                obj = new RenewConfigList();
            }
            return obj;
        }

        // Perform an XML serialization write - serializing an object to an XML file

        /// <summary>
        /// 写入
        /// </summary>
        /// <param name="file"></param>
        public void Write(string file)
        {
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            using (Stream stream = File.Open(@file, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
    }
}
