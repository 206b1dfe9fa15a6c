/*
 * Holds the firmware upgrade entries and keeps them as one XML file. Read returns an empty list
 * when the file is absent. Write recreates the file, creating any missing directories first.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace BelsaRix.Modules.UpgradeServer
{
    public class UpgradeConfig
    {
        public String FirmwareName { get; set; }
        public String ConfigFileName { get; set; }
        public String Vendor { get; set; }
        public String Model { get; set; }
        public String HardwareVersion { get; set; }
        public String SoftwareVersion { get; set; }
        public String CreateTime { get; set; }
        
        public UpgradeConfig()
        {
            // This fixed-width format sorts as text in time order, and the newest-first ordering
            // by CreateTime relies on that. XmlSerializer runs this constructor and then assigns
            // the stored value, so loaded entries keep their saved time.
            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    [Serializable]
    public class UpgradeConfigList : BindingList<UpgradeConfig>
    {
        /// <summary>
        /// Read and Write share this one serializer for the list type.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(UpgradeConfigList));

        public static UpgradeConfigList Read(String file)
        {
            UpgradeConfigList configList;
            if (File.Exists(file))
            {
                using (Stream stream = File.OpenRead(file))
                {
                    configList = (UpgradeConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                configList = new UpgradeConfigList();
            }
            return configList;
        }

        public void Write(String file)
        {
            String dir = Path.GetDirectoryName(file);
            if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // FileMode.Create truncates an existing file, so every save rewrites the whole list.
            using (Stream stream = File.Open(file, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
    }
}
