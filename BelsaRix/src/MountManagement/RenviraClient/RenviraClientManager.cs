/*
 * Holds the settings of RenviraClient instances and stores them as an XML list, using the same
 * read-or-empty and overwrite-on-write file handling as the other component config lists.
 */
using System;

namespace BelsaRix.MountManagement.RenviraClient
{
    /// <summary>
    /// Settings for one RenviraClient instance, stored as an XML list entry; the parameterless
    /// constructor is kept for XmlSerializer.
    /// </summary>
    [Serializable]
    public class FlmConfig
    {
        public FlmConfig() { }
        /// <summary>
        /// PipeName is computed once here from username through RenviraClientUtil.GetPipeName, so
        /// changing Username later does not update it; WebSocketSrv and WebSocketPort stay null and
        /// 0.
        /// </summary>
        public FlmConfig(string userId,string username,int sipPort)
        {
            this.UserId = userId;
            this.Username = username;
            this.PipeName = RenviraClientUtil.GetPipeName(username);
            this.SipPort = sipPort;
            this.FdmpEnable = false;
            this.UpdateDbEnable = false;
        }
        public string Username { get; set; }
        public string UserId { get; set; }
        public string PipeName { get; set; }
        public int SipPort { get; set; }
        public string WebSocketSrv { get; set; }
        public int WebSocketPort { get; set; }
        public bool FdmpEnable { get; set; }
        public bool UpdateDbEnable { get; set; }

    }

    [Serializable]
    public class RenviraClientConfigList : System.ComponentModel.BindingList<FlmConfig>
    {
        /// <summary>
        /// The shared serializer takes XML element names from FlmConfig's public properties, so
        /// renaming one changes the stored format.
        /// </summary>
        static System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(RenviraClientConfigList));

        /// <summary>
        /// Returns an empty list when the file is missing, never null.
        /// </summary>
        public static RenviraClientConfigList Read(string file)
        {
            RenviraClientConfigList res = null;
            if (System.IO.File.Exists(file))
            {
                using (System.IO.Stream stream = System.IO.File.OpenRead(file))
                {
                    res = (RenviraClientConfigList)serializer.Deserialize(stream);
                }
            }
            else
                res = new RenviraClientConfigList();
            return res;
        }

        /// <summary>
        /// Creates the folder if needed and replaces the whole file with this list.
        /// </summary>
        public void Write(string file)
        {
            string dir = System.IO.Path.GetDirectoryName(file);
            //以Domain特征目录来创建文件夹
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            using (System.IO.Stream stream = System.IO.File.Open(file, System.IO.FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }

        public RenviraClientConfigList() { }
    }
}
