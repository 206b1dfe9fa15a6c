/*
 * Holds one parameter as a name, an untyped value and an xsd type name, plus a bindable list of
 * these that converts to and from XML through a shared XmlSerializer. The Type_ constants are the
 * type names used as ValueType, and ParameterList writes them as xsd types.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using System.IO;

namespace BelsaRix.AcsServer.Struct
{
    /// <summary>
    /// 参数值结构体类型
    /// struct ParameterValueStruct
    /// {
    ///     string Name;
    ///     anyType Value;
    /// }
    /// </summary>
    [Serializable]
    public class ParameterValueStruct
    {
        public const string Type_String = "string";
        public const string Type_Int = "int";
        public const string Type_UnsignedInt = "unsignedInt";
        public const string Type_Boolean = "boolean";
        public const string Type_Base64 = "base64";
        public const string Type_Object = "object";
        public const string Type_Any = "any";
        public const string Type_DateTime = "dateTime";

        public string Name { get; set; }
        public object Value { get; set; }
        public string ValueType { get; set; }
        /// <summary>
        /// Starts false in the typed constructor; nothing in these types changes it.
        /// </summary>
        public bool ReadWrite { get; set; }

        /// <summary>
        /// Used by XmlSerializer; it leaves every property at its default.
        /// </summary>
        public ParameterValueStruct()
        { }

        public ParameterValueStruct(string name, object value, string type)
        {
            Name = name;
            Value = value;
            ValueType = type;
            ReadWrite = false;
            // Example: ("Port", "", Type_Int) stores Value 0 instead of "". That 0 is an int for
            // both int and unsignedInt.
            if ((value == null || Convert.ToString(value) == "") && (type == ParameterValueStruct.Type_Int || type == ParameterValueStruct.Type_UnsignedInt))
            {
                Value = 0;
            }
        }
    }

    /// <summary>
    /// 参数值结构体数组类型
    /// ParameterValueStruct[L]
    /// </summary>
    [Serializable]
    public class ParameterValueStructList : BindingList<ParameterValueStruct>
    {
        private static XmlSerializer serializer = new XmlSerializer(typeof(ParameterValueStructList));
        public ParameterValueStructList()
        {}

        public static ParameterValueStructList Read(StreamReader stream)
        {
            ParameterValueStructList lists = null;
            if (stream != null)
            {
                // Any deserialization error is swallowed and returns null, the same result as a
                // null reader.
                try
                {
                    lists = (ParameterValueStructList)serializer.Deserialize(stream);
                }
                catch
                { 
                    
                }
            }
            return lists;
        }

        public string Write()
        {
            MemoryStream ms = new MemoryStream();
            serializer.Serialize(ms, this);
            // The serialized bytes are decoded as UTF-8.
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }
    }
}
