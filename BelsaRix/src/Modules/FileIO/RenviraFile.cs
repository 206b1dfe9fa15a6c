/*
 * Describes files as plain records and converts lists of them to XML text and back.
 * RenviraFileList shares a single XmlSerializer across all instances: Write serializes the list
 * into memory and returns it as a string, while Read parses such a string into a new list.
 */
namespace BelsaRix.Modules.FileIO
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Text;
    using System.Xml;
    using System.Xml.Serialization;

    [Serializable]
    public class RenviraFile
    {
        public string FileName { get; set; }
        public string Extensioin { get; set; }
        public long Length { get; set; }
        public string FullName { get; set; }
        public string Directory { get; set; }
        public string CreateTime { get; set; }
        public string UpgradeType { get; set; }
        public string Owner { get; set; }
    }
    [Serializable]
    public class RenviraFileList : BindingList<RenviraFile>
    {
        /// <summary>
        /// Created once when the type is first used, because building an XmlSerializer for a type
        /// is costly.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(RenviraFileList));
        public static RenviraFileList Read(string stream)
        {
            RenviraFileList fileList = null;
            // A null input skips parsing and returns null rather than an empty list.
            if (stream != null)
            {
                var reader = new MemoryStream(Encoding.UTF8.GetBytes(stream));
                // Any DTD in the input makes the reader throw, and no external resources are
                // fetched.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                using (var xmlReader = XmlReader.Create(reader, settings))
                {
                    fileList = serializer.Deserialize(xmlReader) as RenviraFileList;
                }
            }

            return fileList;
        }
        public string Write()
        {
            MemoryStream memoryStream = new MemoryStream();
            serializer.Serialize(memoryStream, this);
            // Write and Read both use UTF-8, so text round-trips on any machine.
            memoryStream.Position = 0;
            string output = new StreamReader(memoryStream, Encoding.UTF8).ReadToEnd();
            return output;
        }
    }
}
