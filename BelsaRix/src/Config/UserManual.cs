/*
 * Stores country and language pairs for the user manual and reads or writes them as an XML list. A
 * missing file reads as an empty list. Writing creates the folder and replaces the file.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;
using System.Web;

namespace BelsaRix.Config
{
    public class UserManualConfig
    {
        public string Country { get; set; }
        public string Language { get; set; }
        
        /// <summary>
        /// Points to UserManualConfig.xml under RENVIRA_FILES/UserManual in the application root;
        /// it is fixed the first time the class is used.
        /// </summary>
        public static string USERMANUAL_CONFIG_FILE = HttpRuntime.AppDomainAppPath.ToString() +"/RENVIRA_FILES/UserManual/UserManualConfig.xml";
    }

    [Serializable]
    public class UserManualConfigList : BindingList<UserManualConfig>
    {
        /// <summary>
        /// Shared by Read and Write so the serializer for this type is only built once.
        /// </summary>
        static XmlSerializer serializer = new XmlSerializer(typeof(UserManualConfigList));

        public static UserManualConfigList Read(string file)
        {
            UserManualConfigList list;
            if (System.IO.File.Exists(file))
            {
                using (Stream stream = System.IO.File.OpenRead(file))
                {
                    list = (UserManualConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                list = new UserManualConfigList();
            }
            return list;
        }

        public void Write(string file)
        {
            string path = Path.GetDirectoryName(file);
            // Makes the target folder first, since opening a file in a folder that does not exist
            // would fail.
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
}
