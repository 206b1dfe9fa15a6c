using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace BelsaRix.Ipc.Cmd
{
    [Serializable]
    public class CmdList : BindingList<Cmd>
    {
        private XmlSerializer serializer = null;

        public CmdList()
        {
            serializer = new XmlSerializer(typeof(CmdList));
        }

        /// <summary>
        /// Returns null for a null input; deserialization errors reach the caller. The result is a
        /// new list, not this instance.
        /// </summary>
        public CmdList Read(string stream)
        {
            CmdList value = null;
            if (stream != null)
            {
                MemoryStream memorystream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(stream));
                value = (CmdList)serializer.Deserialize(memorystream);
            }          
            return value;
        }
        public string Write()
        {
            MemoryStream memorystream = new MemoryStream();
            serializer.Serialize(memorystream, this);
            // The bytes are decoded as UTF-8, matching the encoding Read uses.
            return System.Text.Encoding.UTF8.GetString(memorystream.ToArray());
        } 
    }
}
