using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace BelsaRix.Modules.Sms
{
    /// <summary>
    /// The SMS configs kept in one provider's XML file (each entry an AliConfig or TencentConfig).
    /// </summary>
    [Serializable]
    public class SmsConfigList : BindingList<ISmsConfig>
    {
        static XmlSerializer serializer = new XmlSerializer(typeof(SmsConfigList));

        /// <summary>A missing file yields an empty list.</summary>
        public static SmsConfigList Read(string file)
        {
            SmsConfigList result;
            if (File.Exists(file))
            {
                using (Stream stream = File.OpenRead(file))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    result = (SmsConfigList)serializer.Deserialize(reader);
                }
            }
            else
            {
                result = new SmsConfigList();
            }
            return result;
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
    }
}
