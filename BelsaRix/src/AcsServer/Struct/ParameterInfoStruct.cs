/*
 * Holds a parameter name with its writable flag, and a bindable list of these that converts to and
 * from XML text through one shared XmlSerializer.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;

namespace BelsaRix.AcsServer.Struct
{
    /// <summary>
    /// 属性节点相关属性结构体
    /// </summary>
    [Serializable]
    public class ParameterInfoStruct
    {
        public string Name { get; set; }
        public bool Writable { get; set; }
        public ParameterInfoStruct(string name, bool writable)
        {
            Name = name;
            Writable = writable;
        }
        public ParameterInfoStruct()
        {
            Name = "";
            Writable = false;
        }
    }

    /// <summary>
    /// 属性节点相关属性列表（可序列化）
    /// </summary>
    [Serializable]
    public class ParameterInfoStructList : BindingList<ParameterInfoStruct>
    {
        public ParameterInfoStructList()
        { }

        /// <summary>
        /// Built once for the type and shared by Read and Write.
        /// </summary>
        static private XmlSerializer serializer = new XmlSerializer(typeof(ParameterInfoStructList));

        static public ParameterInfoStructList Read(string stream)
        {
            ParameterInfoStructList lists = null;
            // A null string returns null rather than an empty list; for malformed XML, the
            // serializer's exception propagates to the caller.
            if (stream != null)
            {
                // Read and Write both use Encoding.Default, so the two agree on the byte encoding.
                MemoryStream ms = new MemoryStream(System.Text.Encoding.Default.GetBytes(stream));
                lists = (ParameterInfoStructList)serializer.Deserialize(ms);
            }
            return lists;
        }

        public string Write()
        {
            MemoryStream ms = new MemoryStream();
            serializer.Serialize(ms, this);
            return System.Text.Encoding.Default.GetString(ms.ToArray());
        }
    }
}
