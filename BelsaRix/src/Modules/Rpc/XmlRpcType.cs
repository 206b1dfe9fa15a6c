/*
 * Maps .NET values to XML-RPC value tag names; XmlClient uses the result to choose the element
 * inside each <value>. The checks run in order, so byte[] becomes base64 before the general array
 * case. Types with no mapping fall through to nil.
 */
using System;

namespace BelsaRix.Modules.Rpc
{
    /// <summary>
    /// 基本类型判定
    /// </summary>
    public class XmlRpcType
    {
        /// <summary>
        /// 字符串
        /// </summary>
        public const string Type_String = "string";
        /// <summary>
        /// 整型
        /// </summary>
        public const string Type_Int = "int";
        /// <summary>
        /// 布尔值
        /// </summary>
        public const string Type_Boolean = "boolean";
        /// <summary>
        /// 浮点型
        /// </summary>
        public const string Type_Double = "double";
        /// <summary>
        /// Base64
        /// </summary>
        public const string Type_Base64 = "base64";
        /// <summary>
        /// 数组类型
        /// </summary>
        public const string Type_Array = "array";
        /// <summary>
        /// 结构体类型
        /// </summary>
        public const string Type_Struct = "struct";
        /// <summary>
        /// 日期类型
        /// </summary>
        public const string Type_DateTime = "dateTime.iso8601";
        /// <summary>
        /// null
        /// </summary>
        public const string Type_Nil = "nil";

        public XmlRpcType() 
        {
        }
        /// <summary>
        /// 获取xml-rpc基本类型的标签
        /// </summary>
        public string GetXmlRpcTag(Type t)
        {
            // Int64 also maps to int; its value is written as its ToString digits.
            if (t == typeof(int) || t == typeof(Int64))
            {
                return XmlRpcType.Type_Int;
            }
            else if (t == typeof(bool))
            {
                return XmlRpcType.Type_Boolean;
            }
            else if (t == typeof(string))
            {
                return XmlRpcType.Type_String;
            }
            else if (t == typeof(double))
            {
                return XmlRpcType.Type_Double;
            }
            else if (t == typeof(DateTime))
            {
                return XmlRpcType.Type_DateTime;
            }
            else if (t == typeof(byte[]))
            {
                return XmlRpcType.Type_Base64;
            }
            else if (t.IsArray)
                return XmlRpcType.Type_Array;
            else if (t.IsValueType && !t.IsPrimitive && !t.IsEnum)
                return XmlRpcType.Type_Struct;

            return XmlRpcType.Type_Nil;
        }

        public string GetXmlRpcTag(object obj)
        {
            // null has no type and maps straight to nil.
            if (obj != null)
            {
                Type type = obj.GetType();
                return GetXmlRpcTag(type);
            }
            return XmlRpcType.Type_Nil;
        }

    }
}
