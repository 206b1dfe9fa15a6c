/*
 * Defines the contact and folder shapes exchanged with the IP phone, and converts folder lists to
 * and from XML. DirectoryEntry is one contact. SylaraIPPhoneDirectory is a folder that holds
 * entries and an optional SubDirectorys tree. SylaraIPPhoneDirectoryList is a bindable list of
 * folders that reads and writes itself through a shared static XmlSerializer. GetDirectoryByPrompt
 * walks that tree to find a folder by its Prompt text.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System;
using System.IO;
using System.Xml;
using System.Text;

namespace PhonebookServer.DataAPI
{
    /// <summary>
    /// 目录联系人
    /// </summary>
    [Serializable]
    public class DirectoryEntry
    {
        public int Id { get; set; }

        public int Did { get; set; }

        [NonSerialized]
        public string CreateTime = null;

        public string Name { get; set; }

        public string Telephone { get; set; }

        public string Mobile { get; set; }

        public string Other { get; set; }

        public int Ring { get; set; }

        public string Group { get; set; }

        public string Photo { get; set; }

        public string Capture { get; set; }

        /// <summary>
        /// MemberwiseClone copies every field. Because all fields are ints or strings, the copy can
        /// be changed without affecting the original.
        /// </summary>
        public DirectoryEntry Clone()
        {
            return (DirectoryEntry)this.MemberwiseClone();
        }
    }

    /// <summary>
    /// IPPhone目录对象
    /// </summary>
    [Serializable]
    public class SylaraIPPhoneDirectory
    {
        public int Id { get; set; }

        public int Pid { get; set; }

        [NonSerialized]
        public SylaraIPPhoneDirectoryList SubDirectorys = null;

        [NonSerialized]
        public string CreateTime = null;

        [NonSerialized]
        public int Uid = 0;

        public string Title { get; set; }

        public string Prompt { get; set; }

        public DirectoryEntry[] DirectoryEntries { get; set; }
    }

    /// <summary>
    /// IPPhone目录列表
    /// </summary>
    [Serializable]
    public class SylaraIPPhoneDirectoryList : BindingList<SylaraIPPhoneDirectory>
    {
        public SylaraIPPhoneDirectoryList()
        {
            // Static field set again by every new list; Read uses it.
            serializer = new XmlSerializer(typeof(SylaraIPPhoneDirectoryList));
        }

        /// <summary>
        /// Read the directory list from an xml string.
        /// </summary>
        /// <param name="stream"></param>
        public static SylaraIPPhoneDirectoryList Read(string stream)
        {
            SylaraIPPhoneDirectoryList contactList = null;
            // A null string returns null without using the serializer; malformed XML, or XML of
            // another shape, throws from Deserialize.
            if (stream != null)
            {
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(stream));
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are refused and no resolver is set, so the reader never loads external
                // entities or referenced files; input that contains a DTD throws instead.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(ms, settings))
                {
                    contactList = (SylaraIPPhoneDirectoryList)serializer.Deserialize(reader);
                }
            }
            return contactList;
        }

        /// <summary>
        /// Depth-first search in which each folder is compared before its SubDirectorys are
        /// searched. For a list [A with child B, then C], a search for C's prompt checks A, then B,
        /// then C. The first match wins, and null means no folder at any depth matched.
        /// </summary>
        public static SylaraIPPhoneDirectory GetDirectoryByPrompt(string prompt, SylaraIPPhoneDirectoryList directoryList)
        {
            if (directoryList == null)
                return null;
            foreach (SylaraIPPhoneDirectory directory in directoryList)
            {
                if (directory.Prompt == prompt)
                    return directory;
                if (directory.SubDirectorys != null && directory.SubDirectorys.Count > 0)
                {
                    SylaraIPPhoneDirectory pDirectory = GetDirectoryByPrompt(prompt, directory.SubDirectorys);
                    if (pDirectory != null)
                        return pDirectory;
                }
            }
            return null;
        }

        /// <summary>
        /// Serializes the list into memory and decodes the bytes as UTF-8, the encoding the
        /// serializer writes to a stream by default.
        /// </summary>
        public string Write()
        {
            MemoryStream ms = new MemoryStream();
            serializer.Serialize(ms, this);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        private static XmlSerializer serializer = new XmlSerializer(typeof(SylaraIPPhoneDirectoryList));
    }
}
