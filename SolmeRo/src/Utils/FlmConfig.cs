/*
 * Holds per-user settings and loads or saves a list of them as XML through one shared
 * XmlSerializer. Read returns an empty list when the file is absent; Write creates the parent
 * directory if needed and overwrites the file.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;

namespace SolmeRo.Utils
{
    [Serializable]
    public class FlmConfig
    {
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
    public class FlmConfigList : BindingList<FlmConfig>
    {
        static XmlSerializer serializer = new XmlSerializer(typeof(FlmConfigList));//创建序列化对象

        public static FlmConfigList Read(string file)
        {
            FlmConfigList fc = null;
            // Only a missing file yields an empty list; a malformed file makes Deserialize throw
            // InvalidOperationException to the caller.
            if (File.Exists(file))
            {
                using (Stream stream = File.OpenRead(file))
                {
                    fc = (FlmConfigList)serializer.Deserialize(stream);//序列化对象
                }
            }
            else
            {
                fc = new FlmConfigList();
            }
            return fc;
        }

        public void Write(string file)
        {
            // A bare file name gives an empty directory, which means the current directory, so
            // no directory is created for it.
            string path = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // FileMode.Create truncates an existing file, so the saved list replaces the previous
            // contents entirely.
            using (Stream stream = File.Open(file, FileMode.Create))
            {
                serializer.Serialize(stream, this);//序列化对象
            }
        }
    }
}
