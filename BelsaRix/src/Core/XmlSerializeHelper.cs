/*
 * Wraps one XmlDocument loaded from a file or a string and offers child lookup by name, index or
 * slash path, counting, insertion of elements, comments and attributes, and saving. Lookups search
 * only direct children and keep the last match. Path lookups call the name lookup once per segment
 * and stop at the first miss. Two static generic methods move objects to and from XML text with
 * XmlSerializer, separate from the loaded document.
 */
using System;
using System.Xml;
using System.IO;
using System.Xml.Serialization;

namespace BelsaRix.Core
{
    public class XmlSerializeHelper
    {
        /// <summary>
        /// Every instance method works on this document; all new nodes are created from it.
        /// </summary>
        private XmlDocument XmlDoc;

        /// <summary>
        /// When bMode is true XmlPath is loaded as a file path; when false it is parsed as XML
        /// text.
        /// </summary>
        public XmlSerializeHelper(string XmlPath, bool bMode)
        {
            XmlDoc = new XmlDocument();
            // With no resolver, external resources such as DTDs are not fetched while loading.
            XmlDoc.XmlResolver = null;

            if (bMode == true)
            {
                XmlDoc.Load(XmlPath);
            }
            else
            {
                XmlDoc.LoadXml(XmlPath);
            }
        }

        /// <summary>
        /// Returns the text of the last direct child whose name matches, or an empty string when
        /// there is none.
        /// </summary>
        public string NodeText(XmlNode FNode, string NodeName)
        {
            string text = "";

            if (FNode.HasChildNodes == true)
            {
                foreach (XmlNode xn in FNode.ChildNodes)
                {
                    if (NodeName.Equals(xn.Name) == true)
                    {
                        text = xn.InnerText;
                    }
                }

                return text;
            }
            else
            {
                return text;
            }
        }

        /// <summary>
        /// The root element; the path lookup starts its first segment among its children.
        /// </summary>
        public XmlNode GetRoot()
        {
            return XmlDoc.DocumentElement;
        }

        /// <summary>
        /// 查找指定节点
        /// </summary>
        /// <param name="FNode"></param>
        /// <param name="NodeName"></param>
        /// <returns></returns>
        public XmlNode FindNode(XmlNode FNode, string NodeName)
        {
            // Every child is checked, so with duplicate names the last matching child is returned;
            // null means no match.
            XmlNode FindNode = null;

            if (FNode.HasChildNodes == true)
            {
                foreach (XmlNode xn in FNode.ChildNodes)
                {
                    if (NodeName.Equals(xn.Name) == true)
                    {
                        FindNode = xn;
                    }
                }
                return FindNode;
            }
            else
            {
                return FindNode;
            }
        }

        public XmlNode FindNode(XmlNode FNode, int index)
        {
            XmlNode FindNode = null;


            if (FNode.HasChildNodes == true)
            {
                // XmlNodeList gives null for an index out of range, so an invalid index yields
                // null instead of an exception.
                return FNode.ChildNodes[index];
            }
            else
            {
                return FindNode;
            }
        }

        /// <summary>
        /// 从根节点开始查找节点路径
        /// </summary>
        /// <param name="XmlPath">节点路径</param>
        /// <returns></returns>
        public XmlNode FindNode(string XmlPath)
        {
            // The first segment is matched among the root's children. For "a/b" the result is
            // child b of the root's child a.
            string[] NodePath = XmlPath.Split('/');
            XmlNode Node = null;
            XmlNode ReturnNode = null;

            int len = NodePath.Length;
            //从文档获取第一个节点
            Node = FindNode(this.GetRoot(), NodePath[0]);
            ReturnNode = Node;

            // Once a segment is missing Node becomes null and the loop stops, so the whole path
            // gives null.
            for (int i = 1; i < len && Node != null; ++i)
            {
                Node = FindNode(Node, NodePath[i]);
                ReturnNode = Node;
            }
            return ReturnNode;
        }

        /// <summary>
        /// 从当前节点开始查找节点路径
        /// </summary>
        /// <param name="XmlPath">节点路径</param>
        /// <returns></returns>
        public XmlNode FindNode(XmlNode FNode, string XmlPath, bool bTrue = true)
        {
            // The first segment is skipped and taken to name FNode itself. For "x/y/z" the result
            // is z under y under FNode.
            string[] NodePath = XmlPath.Split('/');
            XmlNode Node = FNode;
            XmlNode ReturnNode = FNode;

            int len = NodePath.Length;

            for (int i = 1; i < len && Node != null; ++i)
            {
                Node = FindNode(Node, NodePath[i]);
                ReturnNode = Node;
            }
            return ReturnNode;
        }

        /// <summary>
        /// Counts only direct children whose name matches exactly.
        /// </summary>
        public int Count(XmlNode FNode, string NodeName)
        {
            int count = 0;

            foreach (XmlNode xn in FNode.ChildNodes)
            {
                if (NodeName.Equals(xn.Name) == true)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The position counts all child nodes, text and comments included, so it matches the index
        /// used by FindNode(FNode, int).
        /// </summary>
        public int IndexOf(XmlNode FNode, string NodeName)
        {
            int index = -1;

            foreach (XmlNode xn in FNode.ChildNodes)
            {
                index++;
                if (NodeName.Equals(xn.Name) == true)
                {
                    return index;
                }
            }

            return -1;
        }
        public string XML()
        {
            return XmlDoc.InnerXml;
        }


        /// <summary>
        /// The element goes after the child at Index. If there is none it goes after the last
        /// child. With no children LastChild is null, and InsertAfter with a null reference puts
        /// the node first. Unlike the other overloads, this element gets no namespace.
        /// </summary>
        public XmlNode InsertNode(XmlNode FNode, string NodeName, string NodeValue, int Index)
        {
            XmlElement xe = XmlDoc.CreateElement(NodeName);
            xe.InnerText = NodeValue;

            XmlNode BrotherNode = null;

            BrotherNode = FindNode(FNode, Index);
            return FNode.InsertAfter(xe, BrotherNode ?? FNode.LastChild);

        }

        /// <summary>
        /// The comment goes after the child at Index, or first if none, and the element follows the
        /// comment. The element takes the root's namespace.
        /// </summary>
        public XmlNode InsertNode(XmlNode FNode, string CommentValue, string NodeName, int Index, bool bTrue)
        {
            XmlComment xc = XmlDoc.CreateComment(CommentValue);

            XmlElement xe = XmlDoc.CreateElement(NodeName, XmlDoc.DocumentElement.NamespaceURI);

            XmlNode BrotherNode = null;

            BrotherNode = FindNode(FNode, Index);

            FNode.InsertAfter(xc, BrotherNode);
            return FNode.InsertAfter(xe, xc);
        }


        public XmlNode InsertNode(XmlNode FNode, string CommentValue, int Index)
        {
            XmlComment xc = XmlDoc.CreateComment(CommentValue);

            XmlNode BrotherNode = null;

            BrotherNode = FindNode(FNode, Index);

            return FNode.InsertAfter(xc, BrotherNode);
        }


        /// <summary>
        /// The name and value arrays must have equal length; otherwise null is returned and nothing
        /// is inserted.
        /// </summary>
        public XmlNode InsertNode(XmlNode FNode, string NodeName, string[] AttributeName, string[] AttributeValue, int Index)
        {
            int Iname = AttributeName.Length;
            int Ivalue = AttributeValue.Length;

            XmlNode NewNode = null;
            XmlNode BrotherNode = null;

            if (Iname == Ivalue)
            {

                XmlElement xe1 = XmlDoc.CreateElement(NodeName, XmlDoc.DocumentElement.NamespaceURI);

                BrotherNode = FindNode(FNode, Index);

                NewNode = FNode.InsertAfter(xe1, BrotherNode);

                for (int y = 0; y < Iname; ++y)
                {
                    // Attributes are set by name with no namespace, so a repeated name keeps only
                    // its last value.
                    XmlNode xn = XmlDoc.CreateNode(XmlNodeType.Attribute, AttributeName[y].ToString(), null);
                    xn.Value = AttributeValue[y].ToString();
                    NewNode.Attributes.SetNamedItem(xn);
                }
            }
            else
            {
                NewNode = null;
            }

            return NewNode;

        }
        /// <summary>
        /// The path and name are joined with no separator, so FilePath must end with one. Returns
        /// false without saving when the directory is missing.
        /// </summary>
        public bool SaveXML(string FilePath, string FileName)
        {

            if (Directory.Exists(FilePath))
            {
                XmlDoc.Save(FilePath + FileName);
                return true;
            }
            else
            {
                return false;
            }

        }


        /// <summary>   
        /// 将一个对象序列化为XML字符串   
        /// </summary>   
        /// <param name="obj">要序列化的对象</param>   
        /// <returns>序列化产生的XML字符串</returns>   
        public static string XmlSerialize<T>(T obj)
        {
            try
            {
                using (StringWriter sw = new StringWriter())
                {
                    // The runtime type is used, so a derived object keeps its own members. A null
                    // obj fails here and is wrapped like any other error.
                    XmlSerializer serializer = new XmlSerializer(obj.GetType());
                    serializer.Serialize(sw, obj);
                    // StringWriter still returns its buffered text after Close.
                    sw.Close();
                    return sw.ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("将实体对象转换成XML异常", ex);
            }
        }

        /// <summary>   
        /// 将一个XML字符串反序列化为对象   
        /// </summary>   
        /// <param name="strXML">XML对象序列化产生的字符串</param>   
        /// <returns></returns>   
        public static T DESerializer<T>(string strXML) where T : class
        {
            try
            {
                // Any parse or type failure is rethrown as a general Exception with the original
                // as inner exception.
                using (StringReader sr = new StringReader(strXML))
                {
                    XmlSerializer xmldes = new XmlSerializer(typeof(T));
                    return xmldes.Deserialize(sr) as T;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("将XML转换成实体对象异常", ex);
            }
        }
    }
}
