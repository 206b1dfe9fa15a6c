/*
 * Stores source-to-destination URL pairs and reads or writes them as an XML list. A missing file
 * reads as an empty list. Writing creates the folder if needed and overwrites the file.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Web;

namespace BelsaRix.Config
{
    public class UrlRedirect
    {
        public string SourceUrl { get; set; }
        public string DestinationUrl { get; set; }
    }
    [Serializable]
    public class UrlConfigList : BindingList<UrlRedirect>
    {
        /// <summary>
        /// Built once and shared by Read and Write for this list type.
        /// </summary>
        static XmlSerializer serializer = new XmlSerializer(typeof(UrlConfigList));

        public static UrlConfigList Read(string file)
        {
            UrlConfigList list;
            if (System.IO.File.Exists(file))
            {
                using (Stream stream = System.IO.File.OpenRead(file))
                {
                    list = (UrlConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                list = new UrlConfigList();
            }
            return list;
        }

        public void Write(string file)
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
        /// <summary>
        /// Resolved from the application root when the class is first used.
        /// </summary>
        public static string URL_CONFIG_FILE = HttpRuntime.AppDomainAppPath.ToString() + "UrlRedirectConfig.xml";
    }
}
