/*
 * Holds the site's domain and protocol settings and loads or saves them as an XML list in
 * DomainConfig.xml at the application root. Read returns an empty list when the file does not
 * exist. Write creates the folder if needed and overwrites the file.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;

namespace BelsaRix.Maintain.Website
{
    /// <summary>
    /// DomainConfig
    /// </summary>
    [Serializable]
    public class DomainConfig
    {
        /// <summary>
        /// New entries default to http. A deserialized entry keeps this default when its XML has no
        /// ProtocolType element.
        /// </summary>
        public DomainConfig()
        {
            ProtocolType = Protocol.http;
        }

        public string Domain { get; set; }
        public Protocol ProtocolType { get; set; }
        
        public static string DOMAIN_CONFIG_FILE = System.Web.HttpRuntime.AppDomainAppPath.ToString() + "DomainConfig.xml";
    }

    [Serializable]
    public class DomainConfigList : BindingList<DomainConfig>
    {
        /// <summary>
        /// One serializer is built per process and shared by Read and Write.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(DomainConfigList));

        public static DomainConfigList Read(String file)
        {
            DomainConfigList result;
            if (File.Exists(file))
            {
                using (Stream stream = File.OpenRead(file))
                {
                    result = (DomainConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                result = new DomainConfigList();
            }
            return result;
        }

        public void Write(String file)
        {
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            using (Stream stream = File.Open(file, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
    }
}
