using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BelsaRix.Modules.FileIO
{
    /// <summary>
    /// Edits one XML file: XPath queries through a registered prefix for the document's
    /// namespace, and element adds, updates and removals that are saved to the file at once.
    /// </summary>
    public class XmlBuilder
    {
        /// <summary>
        /// One lock per file, so two builders on the same file do not write it at the same time.
        /// </summary>
        private static readonly Dictionary<string, object> _fileLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private string _file = null;
        private XmlDocument _doc = null;
        private XmlNamespaceManager _nsManager = null;

        /// <summary>
        /// Loads the file; external DTDs and entities are not resolved.
        /// </summary>
        public XmlBuilder(string file)
        {
            _file = file;
            _doc = new XmlDocument();
            _doc.XmlResolver = null;
            lock (FileLock(file))
            {
                _doc.Load(file);
            }
            _nsManager = new XmlNamespaceManager(_doc.NameTable);
        }

        /// <summary>
        /// Binds the prefix to the namespace of the root element, so "//prod:Page" finds the Page
        /// elements of the document.
        /// </summary>
        public void AddNamespace(string prefix)
        {
            string ns = _doc.DocumentElement == null ? "" : _doc.DocumentElement.NamespaceURI;
            // A prefix cannot stand for the empty namespace; a document without one is queried
            // without prefixes.
            if (prefix != null && prefix.Length > 0 && ns.Length > 0)
                _nsManager.AddNamespace(prefix, ns);
        }

        public XmlNodeList SelectNodes(string xpath)
        {
            return _doc.SelectNodes(xpath, _nsManager);
        }

        public XmlNode SelectSingleNode(string xpath)
        {
            return _doc.SelectSingleNode(xpath, _nsManager);
        }

        /// <summary>
        /// A new element in the root's namespace, not yet placed in the document.
        /// </summary>
        public XmlElement CreateElement(string name)
        {
            string ns = _doc.DocumentElement == null ? "" : _doc.DocumentElement.NamespaceURI;
            return _doc.CreateElement(name, ns);
        }

        /// <summary>
        /// Appends the element as the last child of the node found by xpath, or of the root element
        /// when xpath is empty, and saves. Nothing happens when xpath finds no node.
        /// </summary>
        public bool AddElement(XmlElement element, string xpath)
        {
            if (element == null)
                return false;
            XmlNode parent = (xpath == null || xpath.Trim().Length == 0) ? _doc.DocumentElement : SelectSingleNode(xpath);
            if (parent == null)
                return false;
            parent.AppendChild(Import(element));
            Store();
            return true;
        }

        /// <summary>
        /// Replaces the node found by xpath with the element and saves; false when none is found.
        /// </summary>
        public bool UpdateElement(XmlElement element, string xpath)
        {
            if (element == null)
                return false;
            XmlNode old = SelectSingleNode(xpath);
            if (old == null || old.ParentNode == null)
                return false;
            old.ParentNode.ReplaceChild(Import(element), old);
            Store();
            return true;
        }

        /// <summary>
        /// Removes every node found by xpath and saves; false when none is found.
        /// </summary>
        public bool RemoveElement(string xpath)
        {
            XmlNodeList nodes = SelectNodes(xpath);
            if (nodes == null || nodes.Count == 0)
                return false;
            List<XmlNode> found = new List<XmlNode>();
            foreach (XmlNode node in nodes)
                found.Add(node);
            foreach (XmlNode node in found)
            {
                if (node.ParentNode != null)
                    node.ParentNode.RemoveChild(node);
            }
            Store();
            return true;
        }

        /// <summary>
        /// Saves the document to its file (UTF-8, indented).
        /// </summary>
        public void Store()
        {
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
            lock (FileLock(_file))
            {
                using (XmlWriter writer = XmlWriter.Create(_file, settings))
                {
                    _doc.Save(writer);
                }
            }
        }

        private XmlNode Import(XmlElement element)
        {
            return element.OwnerDocument == _doc ? element : _doc.ImportNode(element, true);
        }

        private static object FileLock(string file)
        {
            string key = Path.GetFullPath(file);
            lock (_fileLocks)
            {
                object fileLock;
                if (!_fileLocks.TryGetValue(key, out fileLock))
                {
                    fileLock = new object();
                    _fileLocks.Add(key, fileLock);
                }
                return fileLock;
            }
        }
    }
}
