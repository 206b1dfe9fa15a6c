using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PhonebookServer.DataAPI;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// The phonebook XML an IP phone reads, and import of contacts from such a file.
    /// A contact list is
    ///   &lt;SylaraIPPhoneDirectory&gt;&lt;Title/&gt;&lt;DirectoryEntry&gt;&lt;Name/&gt;&lt;Telephone/&gt;&lt;Mobile/&gt;&lt;Other/&gt;&lt;Ring/&gt;&lt;Group/&gt;&lt;/DirectoryEntry&gt;...&lt;/SylaraIPPhoneDirectory&gt;
    /// and a directory menu is
    ///   &lt;SylaraIPPhoneMenu&gt;&lt;Title/&gt;&lt;MenuItem&gt;&lt;Name/&gt;&lt;URL/&gt;&lt;/MenuItem&gt;...&lt;/SylaraIPPhoneMenu&gt;.
    /// Served lists (with a url) are paged by PAGE_SIZE; a further page is linked by a
    /// SoftKeyItem "Next" whose URL adds page=N.
    /// </summary>
    public class XmlUtils
    {
        public const int PAGE_SIZE = 32;

        public const string DIRECTORY_ROOT = "SylaraIPPhoneDirectory";
        public const string MENU_ROOT = "SylaraIPPhoneMenu";
        public const string ENTRY = "DirectoryEntry";

        private const string DEFAULT_TITLE = "Phonebook";

        private string _fileName = null;

        public XmlUtils(string fileName)
        {
            _fileName = fileName;
        }

        /// <summary>
        /// The contacts of the file: every DirectoryEntry element in it (one with neither name
        /// nor telephone is skipped).
        /// </summary>
        public List<DirectoryEntry> GetContacts()
        {
            XmlDocument doc = Load(_fileName);
            List<DirectoryEntry> contacts = new List<DirectoryEntry>();
            foreach (XmlElement node in doc.GetElementsByTagName(ENTRY))
            {
                DirectoryEntry contact = new DirectoryEntry();
                contact.Name = ChildText(node, "Name");
                contact.Telephone = ChildText(node, "Telephone");
                contact.Mobile = ChildText(node, "Mobile");
                contact.Other = ChildText(node, "Other");
                contact.Group = ChildText(node, "Group");
                int ring = 0;
                int.TryParse(ChildText(node, "Ring"), out ring);
                contact.Ring = ring;
                if (string.IsNullOrEmpty(contact.Name) && string.IsNullOrEmpty(contact.Telephone))
                    continue;
                contacts.Add(contact);
            }
            return contacts;
        }

        /// <summary>
        /// A contact list titled prompt. url is this list's own address: when given, only the
        /// page-th page (from 0) is written, with a Next link when more follow; without it (a file
        /// export) every contact is written.
        /// </summary>
        public static XmlDocument CreateContacts(string url, string prompt, List<DirectoryEntry> contacts, int page)
        {
            XmlDocument doc = NewDocument(DIRECTORY_ROOT);
            XmlElement root = doc.DocumentElement;
            AddText(root, "Title", string.IsNullOrEmpty(prompt) ? DEFAULT_TITLE : prompt);
            List<DirectoryEntry> list = contacts ?? new List<DirectoryEntry>();
            bool more = false;
            if (url != null)
            {
                more = list.Count > (page + 1) * PAGE_SIZE;
                list = list.Skip(Math.Max(page, 0) * PAGE_SIZE).Take(PAGE_SIZE).ToList();
            }
            foreach (DirectoryEntry contact in list)
            {
                XmlElement entry = doc.CreateElement(ENTRY);
                AddText(entry, "Name", contact.Name);
                AddText(entry, "Telephone", contact.Telephone);
                AddText(entry, "Mobile", contact.Mobile);
                AddText(entry, "Other", contact.Other);
                AddText(entry, "Ring", contact.Ring.ToString());
                AddText(entry, "Group", contact.Group);
                root.AppendChild(entry);
            }
            if (more)
                AddNextKey(root, url, page);
            return doc;
        }

        /// <summary>
        /// The menu of a directory for a phone: an item for the directory's own contacts (when it
        /// has any), then one per subdirectory. url is the server's address the items point to
        /// (url/directory?id=N, url/contacts?id=N). A null directory is the root: every top-level
        /// directory; a directory with Id 0 is a root made by the caller (its SubDirectorys).
        /// </summary>
        public static XmlDocument CreateMenu(string url, SylaraIPPhoneDirectory directory, int page)
        {
            string baseUrl = (url ?? string.Empty).TrimEnd('/');
            SylaraIPPhoneDirectoryList subDirs = null;
            if (directory == null)
                subDirs = new PhonebookHandler().GetDirectorys();
            else
                subDirs = directory.SubDirectorys;
            bool isRoot = directory == null || directory.Id == 0;

            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            if (!isRoot && directory.DirectoryEntries != null && directory.DirectoryEntries.Length > 0)
                items.Add(new KeyValuePair<string, string>(directory.Prompt, baseUrl + "/contacts?id=" + directory.Id));
            if (subDirs != null)
            {
                foreach (SylaraIPPhoneDirectory sub in subDirs)
                {
                    items.Add(new KeyValuePair<string, string>(sub.Prompt, baseUrl + "/directory?id=" + sub.Id));
                }
            }

            XmlDocument doc = NewDocument(MENU_ROOT);
            XmlElement root = doc.DocumentElement;
            AddText(root, "Title", isRoot || string.IsNullOrEmpty(directory.Prompt) ? DEFAULT_TITLE : directory.Prompt);
            bool more = items.Count > (page + 1) * PAGE_SIZE;
            foreach (KeyValuePair<string, string> item in items.Skip(Math.Max(page, 0) * PAGE_SIZE).Take(PAGE_SIZE))
            {
                XmlElement menuItem = doc.CreateElement("MenuItem");
                AddText(menuItem, "Name", item.Key);
                AddText(menuItem, "URL", item.Value);
                root.AppendChild(menuItem);
            }
            if (more)
                AddNextKey(root, isRoot ? baseUrl + "/" : baseUrl + "/directory?id=" + directory.Id, page);
            return doc;
        }

        /// <summary>
        /// The file as a document, read without DTDs or a resolver, so that it can pull in no
        /// entities or outside resources.
        /// </summary>
        internal static XmlDocument Load(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(file, settings))
            {
                doc.Load(reader);
            }
            return doc;
        }

        private static XmlDocument NewDocument(string rootName)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
            doc.AppendChild(doc.CreateElement(rootName));
            return doc;
        }

        private static void AddNextKey(XmlElement root, string listUrl, int page)
        {
            XmlElement key = root.OwnerDocument.CreateElement("SoftKeyItem");
            AddText(key, "Name", "Next");
            AddText(key, "URL", listUrl + (listUrl.Contains("?") ? "&" : "?") + "page=" + (page + 1));
            AddText(key, "Position", "1");
            root.AppendChild(key);
        }

        private static void AddText(XmlElement parent, string name, string text)
        {
            XmlElement element = parent.OwnerDocument.CreateElement(name);
            if (!string.IsNullOrEmpty(text))
                element.InnerText = text;
            parent.AppendChild(element);
        }

        /// <summary>
        /// The trimmed text of the named child; null when it is missing or blank.
        /// </summary>
        internal static string ChildText(XmlElement parent, string name)
        {
            XmlNode node = parent.SelectSingleNode(name);
            if (node == null)
                return null;
            string text = node.InnerText.Trim();
            return text.Length == 0 ? null : text;
        }
    }
}
