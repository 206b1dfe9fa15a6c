using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Xml;

namespace BelsaRix.AcsServer.Model
{
    /// <summary>
    /// One SOAP envelope: the document with its Envelope, Header and Body elements. Built empty
    /// for a message to send, or taken from a received document.
    /// </summary>
    public class SoapMessageModel
    {
        private const string ENVELOPE = "Envelope";
        private const string HEADER = "Header";
        private const string BODY = "Body";
        private const string STRING = "string";

        public XmlDocument Document { get; private set; }

        /// <summary>
        /// The Envelope element; its namespace is the SOAP envelope namespace.
        /// </summary>
        public XmlElement RootNode { get; private set; }

        /// <summary>
        /// Null when a received envelope has no Header.
        /// </summary>
        public XmlElement SoapHeader { get; private set; }

        /// <summary>
        /// Null when a received document has no Body.
        /// </summary>
        public XmlElement SoapBody { get; private set; }

        /// <summary>
        /// A new envelope to send: SOAP-ENV:Envelope with an empty Header and Body.
        /// </summary>
        public SoapMessageModel()
        {
            Document = new XmlDocument();
            Document.AppendChild(Document.CreateXmlDeclaration("1.0", "UTF-8", null));
            RootNode = CreateElementNS(ENVELOPE, AbstractMethod.SOAP_ENV, AbstractMethod.URL_ENVELOPE);
            Document.AppendChild(RootNode);
            SoapHeader = CreateElementNS(HEADER, AbstractMethod.SOAP_ENV, AbstractMethod.URL_ENVELOPE);
            RootNode.AppendChild(SoapHeader);
            SoapBody = CreateElementNS(BODY, AbstractMethod.SOAP_ENV, AbstractMethod.URL_ENVELOPE);
            RootNode.AppendChild(SoapBody);
        }

        /// <summary>
        /// A received envelope. Header and Body are the root's first child elements with those
        /// local names, whatever prefix the sender used.
        /// </summary>
        public SoapMessageModel(XmlDocument document)
        {
            Document = document;
            RootNode = document.DocumentElement;
            if (RootNode == null)
                return;
            foreach (XmlNode node in RootNode.ChildNodes)
            {
                if (!(node is XmlElement))
                    continue;
                if (SoapHeader == null && node.LocalName == HEADER)
                    SoapHeader = (XmlElement)node;
                else if (SoapBody == null && node.LocalName == BODY)
                    SoapBody = (XmlElement)node;
            }
        }

        /// <summary>
        /// An element without namespace, as the CWMP method arguments are.
        /// </summary>
        public XmlElement CreateElement(string name)
        {
            return Document.CreateElement(name);
        }

        /// <summary>
        /// An element without namespace holding text as its content.
        /// </summary>
        public XmlElement CreateElement(string name, string text)
        {
            XmlElement element = Document.CreateElement(name);
            if (text != null)
                element.InnerText = text;
            return element;
        }

        /// <summary>
        /// An element named prefix:name in the namespace ns.
        /// </summary>
        public XmlElement CreateElementNS(string name, string prefix, string ns)
        {
            return Document.CreateElement(prefix, name, ns);
        }

        /// <summary>
        /// Writes the envelope as UTF-8 (no byte order mark) to the response body.
        /// </summary>
        public void WriteTo(HttpResponseBase response)
        {
            BindPrefixedAttributes(RootNode);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Encoding = new UTF8Encoding(false);
            using (XmlWriter writer = XmlWriter.Create(response.OutputStream, settings))
            {
                Document.Save(writer);
            }
        }

        /// <summary>
        /// A SOAP string array, e.g. name with SOAP-ENC:arrayType="xsd:string[2]" and two string
        /// children.
        /// </summary>
        internal XmlElement CreateStringArray(string name, IList<string> items)
        {
            XmlElement array = CreateElement(name);
            int count = items == null ? 0 : items.Count;
            array.SetAttribute(AbstractMethod.XSI + ":type", AbstractMethod.SOAP_ENC + ":Array");
            array.SetAttribute(AbstractMethod.SOAP_ENC + ":" + AbstractMethod.ARRAY_TYPE,
                AbstractMethod.XSD + ":" + STRING + "[" + count + "]");
            for (int i = 0; i < count; i++)
            {
                array.AppendChild(CreateElement(STRING, items[i]));
            }
            return array;
        }

        /// <summary>
        /// The texts of the child elements of a SOAP array; an absent array gives an empty list.
        /// </summary>
        internal static List<string> ParseStringArray(XmlElement array)
        {
            List<string> items = new List<string>();
            if (array == null)
                return items;
            foreach (XmlNode node in array.ChildNodes)
            {
                if (node is XmlElement)
                    items.Add(node.InnerText);
            }
            return items;
        }

        /// <summary>
        /// Attributes set by qualified name ("xsi:type", "SOAP-ENC:arrayType") carry the prefix
        /// but no namespace, and the writer would drop the prefix. They are rebound to the
        /// namespace the prefix is declared with on the envelope.
        /// </summary>
        private static void BindPrefixedAttributes(XmlElement element)
        {
            if (element == null)
                return;
            List<XmlAttribute> unbound = new List<XmlAttribute>();
            foreach (XmlAttribute attr in element.Attributes)
            {
                if (attr.Prefix.Length > 0 && attr.NamespaceURI.Length == 0)
                    unbound.Add(attr);
            }
            // Removed first: the prefix lookup would otherwise stop at these unbound attributes.
            foreach (XmlAttribute attr in unbound)
            {
                element.Attributes.Remove(attr);
            }
            foreach (XmlAttribute attr in unbound)
            {
                string ns = element.GetNamespaceOfPrefix(attr.Prefix);
                if (ns.Length == 0)
                {
                    element.Attributes.Append(attr);
                    continue;
                }
                XmlAttribute bound = element.OwnerDocument.CreateAttribute(attr.Prefix, attr.LocalName, ns);
                bound.Value = attr.Value;
                element.Attributes.Append(bound);
            }
            foreach (XmlNode child in element.ChildNodes)
            {
                if (child is XmlElement)
                    BindPrefixedAttributes((XmlElement)child);
            }
        }
    }
}
