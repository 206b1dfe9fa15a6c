/*
 * Holds the site's system settings and reads or writes a list of them as XML. Read gives an empty
 * list when the file is missing. Write creates the folder if needed and replaces any existing
 * file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Collections.Generic;
using System.Web;

namespace BelsaRix.Config
{
    [Serializable]
    public class SystemConfig
    {
        List<string> _ips = null;
        /// <summary>
        /// A new config starts with the site name RENVIRA, debug on and WARN logging; the other
        /// fields stay at their type defaults.
        /// </summary>
        public SystemConfig()
        {
            WebSiteName = "RENVIRA";
            DebugEnable = true;
            LType = LogType.WARN;
        }
        public string WebSiteName{ get; set; }
        public bool DebugEnable { get; set; }
        public LogType LType { get; set; }
        public string Domain { get; set; }
        public string ServerIp { get; set; }
        public int ServerPort { get; set; }
        public bool Transfered { get; set; }
        public AdministratorEmailList AdministratorEmails { get; set; }

        /// <summary>
        /// Built once from the application root when the class is first used, so it needs a running
        /// ASP.NET app domain.
        /// </summary>
        public static string SYSTEM_CONFIG_FILE = HttpRuntime.AppDomainAppPath.ToString() + "SystemConfig.xml";
        public List<string> Ips
        {
            get { return _ips; }
        }
        /// <summary>
        /// Replaces the list reference itself; Ips then returns the same list object that was
        /// passed in.
        /// </summary>
        public void SetIps(List<string> ips)
        {
            this._ips = ips;
        }
    }

    [Serializable]
    public class SystemConfigList : BindingList<SystemConfig>
    {
        /// <summary>
        /// One serializer is built per type and reused by Read and Write.
        /// </summary>
        static XmlSerializer serializer = new XmlSerializer(typeof(SystemConfigList));

        public static SystemConfigList Read(string file)
        {
            SystemConfigList list;
            if (System.IO.File.Exists(file))
            {
                using (Stream stream = System.IO.File.OpenRead(file))
                {
                    list = (SystemConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                list = new SystemConfigList();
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
            // FileMode.Create truncates an existing file, so the list written fully replaces the
            // previous contents.
            using (Stream stream = File.Open(file, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
    }
}
