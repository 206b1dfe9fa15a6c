/*
 * Holds per-module switches for parameter testing and loads and saves them as XML.
 * CpeParameterTest looks up entries by page name to decide which parameters skip set or get
 * testing.
 */
using System;

using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;

namespace BelsaRix.AcsServer.Task.Test
{
    [Serializable]
    public class TR069Config
    {
        /// <summary>
        /// Base name given to FileModel.GetFilePath to find the settings file.
        /// </summary>
        public const string Config_FILE = "TR069Config";

        public string PageName { get; set; }
        public string DisplayName { get; set; }
        public bool TestSetEnable { get; set; }
        public bool TestGetEnable { get; set; }
    }

    [Serializable]
    public class TR069ConfigList : BindingList<TR069Config>
    {
        static XmlSerializer serializer = new XmlSerializer(typeof(TR069ConfigList));

        public static TR069ConfigList Read(string @file)
        {
            TR069ConfigList configs;
            // A missing file yields an empty list rather than null, so callers can search it
            // without a null check; DTDs are prohibited while parsing.
            if (File.Exists(@file))
            {
                using (Stream s = File.OpenRead(@file))
                {
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(s, settings))
                    {
                        configs = (TR069ConfigList)serializer.Deserialize(reader);
                    }
                }
            }
            else
            {
                configs = new TR069ConfigList();
            }

            return configs;
        }

        public void Write(string @file)
        {
            // Creates the target directory if needed; FileMode.Create then overwrites any existing
            // file.
            string dicPath = Path.GetDirectoryName(@file);
            if (!Directory.Exists(dicPath))
            {
                Directory.CreateDirectory(dicPath);
            }
            using (Stream s = File.Open(@file, FileMode.Create))
            {
                serializer.Serialize(s, this);
            }
        }
    }
}
