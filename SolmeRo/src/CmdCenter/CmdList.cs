using System;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace SolmeRo.CmdCenter
{
    [Serializable]
    public class CmdList : BindingList<Cmd>
    {
        #region Static fields for serializer
        /// <summary>
        /// Built once and shared, because creating an XmlSerializer for each call is costly.
        /// </summary>
        private static XmlSerializer serializer = new XmlSerializer(typeof(CmdList));
        #endregion

        public static CmdList Read(string stream)
        {
            CmdList list = null;
            // Null input returns null rather than an empty list.
            if (stream != null)
            {
                MemoryStream mStream = new MemoryStream(Encoding.UTF8.GetBytes(stream));
                XmlReaderSettings settings = new XmlReaderSettings();
                // DTDs are rejected and no resolver is set, so external entities are never
                // fetched.
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                XmlReader reader = XmlReader.Create(mStream, settings);
                list = (CmdList)serializer.Deserialize(reader);
            }
            return list;
        }

        public string Write()
        {
            MemoryStream mStream = new MemoryStream();
            serializer.Serialize(mStream, this);
            return Encoding.UTF8.GetString(mStream.ToArray());
        }
    }
}
