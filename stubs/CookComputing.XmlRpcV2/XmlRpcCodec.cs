// Part of the XML-RPC.NET stand-in: reading and writing XML-RPC <value> elements
// (http://xmlrpc.com/spec.md) and converting decoded values to the parameter types of a method.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>Malformed XML-RPC content (a missing element, a value that does not parse).</summary>
    internal class XmlRpcFormatException : Exception
    {
        public XmlRpcFormatException(string message) : base(message)
        {
        }
    }

    /// <summary>A value that cannot be given to a parameter of the target type.</summary>
    internal class XmlRpcTypeMismatchException : Exception
    {
        public XmlRpcTypeMismatchException(string message) : base(message)
        {
        }
    }

    internal static class XmlRpcCodec
    {
        private const int MAX_DEPTH = 64;

        private static readonly string[] DateFormats = new string[]
        {
            "yyyyMMdd'T'HH:mm:ss", "yyyyMMdd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ssK",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmmssK"
        };

        #region Reading

        /// <summary>Loads an XML-RPC message; DTDs are refused.</summary>
        public static XmlDocument Load(Stream stream)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true };
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                using (XmlReader reader = XmlReader.Create(stream, settings))
                {
                    doc.Load(reader);
                }
            }
            catch (XmlException ex)
            {
                throw new XmlRpcFormatException("Invalid XML: " + ex.Message);
            }
            return doc;
        }

        /// <summary>Element children of a node, skipping whitespace and text.</summary>
        public static List<XmlElement> Elements(XmlNode node)
        {
            var result = new List<XmlElement>();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement)
                    result.Add((XmlElement)child);
            }
            return result;
        }

        public static XmlElement Single(XmlNode node, string name)
        {
            foreach (XmlElement e in Elements(node))
            {
                if (e.Name == name)
                    return e;
            }
            return null;
        }

        /// <summary>Decodes a &lt;value&gt; element.</summary>
        public static object ReadValue(XmlElement valueElem)
        {
            return ReadValue(valueElem, 0);
        }

        private static object ReadValue(XmlElement valueElem, int depth)
        {
            if (valueElem == null || valueElem.Name != "value")
                throw new XmlRpcFormatException("Expected <value>");
            if (depth > MAX_DEPTH)
                throw new XmlRpcFormatException("Values nested too deeply");
            List<XmlElement> children = Elements(valueElem);
            // No type element: the text is a string.
            if (children.Count == 0)
                return valueElem.InnerText;
            if (children.Count > 1)
                throw new XmlRpcFormatException("<value> holds more than one element");
            XmlElement typed = children[0];
            string text = typed.InnerText;
            switch (typed.Name)
            {
                case "string":
                    return text;
                case "i4":
                case "int":
                    int i;
                    if (!int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
                        throw new XmlRpcFormatException("Invalid int: " + text);
                    return i;
                case "i8":
                    long l;
                    if (!long.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
                        throw new XmlRpcFormatException("Invalid i8: " + text);
                    return l;
                case "boolean":
                    string b = text.Trim();
                    if (b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (b == "0" || b.Equals("false", StringComparison.OrdinalIgnoreCase))
                        return false;
                    throw new XmlRpcFormatException("Invalid boolean: " + text);
                case "double":
                    double d;
                    if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                        throw new XmlRpcFormatException("Invalid double: " + text);
                    return d;
                case "dateTime.iso8601":
                    return ParseDate(text.Trim());
                case "base64":
                    try
                    {
                        return Convert.FromBase64String(RemoveWhitespace(text));
                    }
                    catch (FormatException)
                    {
                        throw new XmlRpcFormatException("Invalid base64");
                    }
                case "nil":
                    return null;
                case "array":
                    XmlElement data = Single(typed, "data");
                    if (data == null)
                        throw new XmlRpcFormatException("<array> without <data>");
                    var items = new List<object>();
                    foreach (XmlElement item in Elements(data))
                    {
                        items.Add(ReadValue(item, depth + 1));
                    }
                    return items.ToArray();
                case "struct":
                    var members = new Dictionary<string, object>();
                    foreach (XmlElement member in Elements(typed))
                    {
                        if (member.Name != "member")
                            throw new XmlRpcFormatException("Unexpected <" + member.Name + "> in <struct>");
                        XmlElement name = Single(member, "name");
                        XmlElement value = Single(member, "value");
                        if (name == null || value == null)
                            throw new XmlRpcFormatException("<member> needs <name> and <value>");
                        // A repeated member name keeps the last value.
                        members[name.InnerText] = ReadValue(value, depth + 1);
                    }
                    return members;
                default:
                    throw new XmlRpcFormatException("Unknown type <" + typed.Name + ">");
            }
        }

        private static DateTime ParseDate(string text)
        {
            DateTime result;
            // A zone designator (Z or an offset) gives the time in UTC; without one the time is kept as
            // written (Kind Unspecified).
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result))
                return result;
            throw new XmlRpcFormatException("Invalid dateTime.iso8601: " + text);
        }

        private static string RemoveWhitespace(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (!char.IsWhiteSpace(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        #endregion

        #region Conversion to .NET types

        /// <summary>
        /// Converts a decoded value to the given type: numbers widen (or narrow when they fit) and
        /// arrays convert element by element. Anything else throws XmlRpcTypeMismatchException.
        /// The services' parameters are only strings, string arrays, ints and booleans, so no other
        /// conversion is made.
        /// </summary>
        public static object ConvertTo(object value, Type target)
        {
            if (value == null)
            {
                if (target.IsValueType)
                    throw new XmlRpcTypeMismatchException("nil given for " + target.Name);
                return null;
            }
            if (target.IsInstanceOfType(value))
                return value;
            if (IsNumber(value.GetType()) && IsNumber(target))
            {
                try
                {
                    // Integers never take a fractional value.
                    if (value is double && !IsFloating(target))
                        throw new XmlRpcTypeMismatchException("double given for " + target.Name);
                    return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                }
                catch (OverflowException)
                {
                    throw new XmlRpcTypeMismatchException("Value out of range for " + target.Name);
                }
            }
            object[] array = value as object[];
            if (array != null && target.IsArray)
            {
                Type elemType = target.GetElementType();
                Array result = Array.CreateInstance(elemType, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    result.SetValue(ConvertTo(array[i], elemType), i);
                }
                return result;
            }
            throw new XmlRpcTypeMismatchException(Describe(value) + " given for " + target.Name);
        }

        private static bool IsNumber(Type t)
        {
            return t == typeof(int) || t == typeof(long) || t == typeof(double) || t == typeof(short) || t == typeof(byte)
                || t == typeof(sbyte) || t == typeof(ushort) || t == typeof(uint) || t == typeof(ulong)
                || t == typeof(float) || t == typeof(decimal);
        }

        private static bool IsFloating(Type t)
        {
            return t == typeof(double) || t == typeof(float) || t == typeof(decimal);
        }

        /// <summary>XML-RPC type name of a decoded value, for error messages.</summary>
        public static string Describe(object value)
        {
            if (value == null) return "nil";
            if (value is string) return "string";
            if (value is int) return "int";
            if (value is long) return "i8";
            if (value is bool) return "boolean";
            if (value is double) return "double";
            if (value is DateTime) return "dateTime.iso8601";
            if (value is byte[]) return "base64";
            if (value is object[]) return "array";
            if (value is Dictionary<string, object>) return "struct";
            return value.GetType().Name;
        }

        #endregion

        #region Writing

        public static XmlWriter CreateWriter(Stream stream)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
            return XmlWriter.Create(stream, settings);
        }

        /// <summary>Writes &lt;value&gt; for a .NET value.</summary>
        public static void WriteValue(XmlWriter w, object value)
        {
            WriteValue(w, value, 0);
        }

        private static void WriteValue(XmlWriter w, object value, int depth)
        {
            if (depth > MAX_DEPTH)
                throw new InvalidOperationException("Value nested too deeply (a cycle?)");
            w.WriteStartElement("value");
            if (value == null)
            {
                w.WriteElementString("nil", "");
            }
            else if (value is string)
            {
                w.WriteElementString("string", (string)value);
            }
            else if (value is bool)
            {
                w.WriteElementString("boolean", (bool)value ? "1" : "0");
            }
            else if (value is int)
            {
                w.WriteElementString("i4", ((int)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is IDictionary)
            {
                w.WriteStartElement("struct");
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    WriteMember(w, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value, depth);
                }
                w.WriteEndElement();
            }
            else if (value is IEnumerable)
            {
                w.WriteStartElement("array");
                w.WriteStartElement("data");
                foreach (object item in (IEnumerable)value)
                {
                    WriteValue(w, item, depth + 1);
                }
                w.WriteEndElement();
                w.WriteEndElement();
            }
            else
            {
                // The services answer arrays of booleans, strings and nil, and faults are a struct of an
                // int and a string; nothing else is written.
                throw new InvalidOperationException("Cannot write a " + value.GetType().Name + " as XML-RPC");
            }
            w.WriteEndElement();
        }

        private static void WriteMember(XmlWriter w, string name, object value, int depth)
        {
            w.WriteStartElement("member");
            w.WriteElementString("name", name);
            WriteValue(w, value, depth + 1);
            w.WriteEndElement();
        }

        /// <summary>A methodResponse carrying one value.</summary>
        public static void WriteResponse(Stream stream, object value)
        {
            using (XmlWriter w = CreateWriter(stream))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodResponse");
                w.WriteStartElement("params");
                w.WriteStartElement("param");
                WriteValue(w, value);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        /// <summary>A methodResponse carrying a fault struct (faultCode, faultString).</summary>
        public static void WriteFault(Stream stream, int faultCode, string faultString)
        {
            using (XmlWriter w = CreateWriter(stream))
            {
                w.WriteStartDocument();
                w.WriteStartElement("methodResponse");
                w.WriteStartElement("fault");
                var fault = new Dictionary<string, object>();
                fault["faultCode"] = faultCode;
                fault["faultString"] = faultString ?? "";
                WriteValue(w, fault);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
        }

        #endregion
    }
}
