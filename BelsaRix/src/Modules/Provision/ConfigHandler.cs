/*
 * Reads and edits one provisioning UI XML file of Page elements that hold Param elements, all
 * matched by XPath through the "prod" namespace prefix. Each public query or edit builds an XPath
 * expression from a page name, turned into its stored form by GetStoredKey and quoted by
 * XPathLiteral, and passes it to the XmlBuilder opened in the constructor. Element2Param and
 * Param2Element convert between Param objects and elements of the same shape: one child element
 * per property, with radio lists kept as Item children. AutoTranslate is shared by every call and
 * may be switched between calls; it decides whether names are mapped between display text and
 * "$key$" stored keys on the way in and out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json;
using BelsaRix.Modules.FileIO;
using System.IO;
using BelsaRix.Modules.I18n;

namespace BelsaRix.Modules.Provision
{
    /// <summary>
    /// Handle config xml file
    /// </summary>
    public class ConfigHandler
    {
        /// <summary>
        /// Name of the template file that is copied for a model whose own file does not exist yet.
        /// </summary>
        const string PROV_TEMP = "ProvTemp";
        /// <summary>
        /// Prefix registered on every XmlBuilder here; each XPath expression in this class uses it
        /// to match Page and Param elements.
        /// </summary>
        public const string NS_PREFIX = "prod";

        /// <summary>
        /// When true, page, param and item names pass through GetStoredKey before they are written
        /// or matched, and through TranslateStoredKey after they are read; when false, the raw
        /// attribute text is used both ways.
        /// </summary>
        public bool AutoTranslate { get; set; }
        XmlBuilder _xmlBuilder = null;
        FileModel _fileModel = null;
        string _model = null;

        /// <summary>
        /// Resolves the model's file under ProvisionUiTmps and seeds it from the ProvTemp template
        /// first, so the XmlBuilder opens a file that exists.
        /// </summary>
        public ConfigHandler(string model)
        {
            _model = model;
            _fileModel = new FileModel(null, "ProvisionUiTmps");
            CreateIfNotExists(_fileModel, model);
            _xmlBuilder = new XmlBuilder(_fileModel.GetFilePath(model));
            _xmlBuilder.AddNamespace(NS_PREFIX);
            AutoTranslate = true;
        }

        /// <summary>
        /// Opens any XML file for reading; _fileModel and _model stay null, so methods that need
        /// them, such as AddModelTemplate and CommonChange, are not usable on such an instance.
        /// </summary>
        private ConfigHandler(XmlBuilder xmlBuilder)
        {
            _xmlBuilder = xmlBuilder;
            _xmlBuilder.AddNamespace(NS_PREFIX);
            AutoTranslate = true;
        }

        /// <summary>
        /// Create private and common xml if it's not exists
        /// </summary>
        /// <param name="fileModel"></param>
        /// <param name="model"></param>
        private void CreateIfNotExists(FileModel fileModel, string model)
        {
            string filePath = fileModel.GetFilePath(model);
            // An existing model file is left as it is; only a missing one is seeded from ProvTemp.
            if (!File.Exists(filePath)) File.Copy(fileModel.GetFilePath(PROV_TEMP), filePath);
        }

        /// <summary>
        /// Add a whole model template to source
        /// </summary>
        /// <param name="modelTempPath">The source template file path</param>
        public bool AddModelTemplate(string modelTempPath)
        {
            // Chunk size for paging; a chunk that comes back null or empty ends each read loop
            // below.
            const int PAGE_SIZE = 100;
            List<Page> pageList = new List<Page>();
            // This opens the source directly at modelTempPath.
            ConfigHandler srcTemp = new ConfigHandler(new XmlBuilder(modelTempPath));

            #region Get Pages
            // Pages are fetched 100 at a time, with the count read so far as the next start: with
            // 230 pages the calls start at 0, 100, 200 and 230, and the last call returns null.
            while (true)
            {
                List<Page> currentPages = srcTemp.GetPages(pageList.Count, PAGE_SIZE);
                if (currentPages == null || currentPages.Count == 0)
                {
                    break;
                }
                pageList.AddRange(currentPages);
            }
            #endregion

            // A source without pages copies nothing and gives false.
            if (pageList.Count == 0) return false;

            #region Copy Pages
            string myTempFile = _fileModel.GetFilePath(_model);

            //If model private xml is not existed move the model file to the assigned directory.
            if (!File.Exists(myTempFile))
            {
                DirectoryInfo srcFile = new DirectoryInfo(modelTempPath);
                srcFile.MoveTo(myTempFile);
            }
            else
            {
                // Merging goes through AddPage and AddParam, which skip a page name or param Name
                // that is already present, so entries already in this file keep their content and
                // only new ones are added.
                foreach (Page page in pageList)
                {
                    // Pages are added with the default unique value of false; the source page's
                    // Unique flag is not passed on.
                    AddPage(page.DisplayName);

                    List<Param> paramList = new List<Param>();
                    while (true)
                    {
                        // page.DisplayName is the translated name read from srcTemp, and
                        // GetParamsByPage maps it back to the stored key before matching.
                        List<Param> currentParams = srcTemp.GetParamsByPage(paramList.Count, PAGE_SIZE, page.DisplayName);
                        if (currentParams == null || currentParams.Count == 0)
                        {
                            break;
                        }
                        paramList.AddRange(currentParams);
                    }

                    foreach (Param param in paramList)
                    {
                        AddParam(page.DisplayName, param);
                    }
                }
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Get fetched pages 
        /// </summary>
        /// <param name="start">start of position</param>
        /// <param name="count">number of pages</param>
        public List<Page> GetPages(int start, int count)
        {
            // Stays null, rather than an empty list, when no page falls in the range; callers use
            // that to end their paging loops.
            List<Page> pages = null;
            //the start, end is the position of pages
            string exp = "//prod:Page[position()>" + start + " and position()<=" + (start + count) + "]";
            // position() counts Page elements among the children of the same parent, so start 100
            // with count 100 picks positions 101 to 200 under that parent.
            XmlNodeList nodeList = _xmlBuilder.SelectNodes(exp);
            if (nodeList != null && nodeList.Count > 0)
            {
                pages = new List<Page>();
                foreach (XmlNode item in nodeList)
                {
                    pages.Add(XmlNode2Page(item));
                }
            }

            return pages;
        }

        /// <summary>
        /// Get page by displayName
        /// </summary>
        public Page GetPageByName(string pageName)
        {
            // Matches on the stored form of the name; the first matching page is returned.
            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]";
            XmlNode node = _xmlBuilder.SelectSingleNode(exp);
            if (node != null) return XmlNode2Page(node);
            return null;
        }

        /// <summary>
        /// Get page from node
        /// </summary>
        private Page XmlNode2Page(XmlNode node)
        {
            Page page = new Page();
            // Every Page element must carry a displayname attribute; reading Value from a missing
            // attribute throws NullReferenceException.
            page.DisplayName = TranslateStoredKey(node.Attributes["displayname"].Value);

            bool unique = false;
            // A missing or unparsable unique attribute leaves the value false, since TryParse of
            // null fails.
            bool.TryParse(node.Attributes["unique"]?.Value, out unique);
            page.Unique = unique;

            return page;
        }

        /// <summary>
        /// Common changed, delete old xml and reload new one
        /// </summary>
        public void CommonChange()
        {
            string commonFile = _fileModel.GetFilePath("Common");
            // The handlers in use keep their loaded documents; Common is built again from
            // ProvPrivate and ProvCommon.
            if (File.Exists(commonFile)) File.Delete(commonFile);
            // The ProvisionMixer constructor copies ProvPrivate to Common with File.Copy, which
            // throws when the target exists, so Common has to be deleted first.
            new ProvisionMixer().Mix();
        }

        /// <summary>
        /// Add a new page
        /// </summary>
        /// <param name="displayName">Page name</param>
        /// <param name="unique">Display name and page header as inline or newline</param>
        public void AddPage(string displayName, bool unique = false)
        {
            // Blank names are ignored here, as in the other editing methods.
            if (displayName == null || displayName.Trim().Length == 0)
                return;

            //Search whether page node existed
            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(displayName)) + "]";
            XmlElement xml = (XmlElement)_xmlBuilder.SelectSingleNode(exp);
            if (xml != null) return;    //Already existed

            xml = _xmlBuilder.CreateElement("Page");
            if (xml != null)
            {
                // The name is written in stored-key form, so the duplicate check above and later
                // lookups all compare the same form.
                xml.SetAttribute("displayname", GetStoredKey(displayName));
                xml.SetAttribute("unique", unique.ToString());
                _xmlBuilder.AddElement(xml, ""); //Always add on top
            }
        }

        /// <summary>
        /// Update page info
        /// </summary>
        public void UpdatePage(string oldPageName, string newPageName, bool unique)
        {
            if (oldPageName == null || oldPageName.Trim().Length == 0
                || newPageName == null || newPageName.Trim().Length == 0)
                return;

            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(oldPageName)) + "]";
            // Only the first page carrying the old name is changed.
            XmlNode xml = _xmlBuilder.SelectSingleNode(exp);
            if (xml != null)
            {
                // The new name is written in stored-key form, as AddPage writes it; both
                // attributes are changed on the loaded node before Store is called.
                xml.Attributes["displayname"].Value = GetStoredKey(newPageName);
                ((XmlElement)xml).SetAttribute("unique", unique.ToString());
                _xmlBuilder.Store();
            }
        }

        /// <summary>
        /// Remove a page
        /// </summary>
        public void RemovePage(string displayName)
        {
            if (displayName == null || displayName.Trim().Length == 0)
                return;

            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(displayName)) + "]";
            // Uses the same expression as GetPageByName, so it targets the page that lookup finds.
            _xmlBuilder.RemoveElement(exp);
        }

        /// <summary>
        /// Get fetched params in specific page
        /// </summary>
        /// <param name="start">start of position</param>
        /// <param name="count">number of params</param>
        /// <param name="pageName">the page name which to be queried</param>
        public List<Param> GetParamsByPage(int start, int count, string pageName)
        {
            // A blank page name returns null, the same value as no match.
            if (pageName == null || pageName.Trim().Length == 0)
                return null;

            //the start( pageno-1)*pagesize, end(  count*pageno) is the position of pages
            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]/prod:Param" +
                "[position()>" + start + " and position()<=" + (start + count) + "]";
            // Positions count the Param children of each matching page, so start 0 with count 100
            // reads the first hundred params.
            XmlNodeList nodeList = _xmlBuilder.SelectNodes(exp);
            if (nodeList != null && nodeList.Count > 0)
            {
                List<Param> paramList = new List<Param>();
                foreach (XmlNode item in nodeList)
                {
                    Param param = Element2Param(item);
                    // Element2Param returns null only for a null node, so every match is kept;
                    // null is returned instead of an empty list when nothing matches.
                    if (param != null) paramList.Add(param);
                }
                return paramList;
            }
            return null;
        }

        /// <summary>
        /// Get a param by name
        /// </summary>
        public Param GetParamByName(string pageName, string paramName)
        {
            if (pageName == null || pageName.Trim().Length == 0
                || paramName == null || paramName.Trim().Length == 0)
                return null;

            // The page name is mapped to its stored key, but the param name is compared as given
            // with the text of the Param's Name child.
            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]/prod:Param[prod:Name=" + XPathLiteral(paramName) + "]";
            XmlNode node = _xmlBuilder.SelectSingleNode(exp);
            if (node != null) return Element2Param(node);
            return null;
        }

        /// <summary>
        /// Count params of a page
        /// </summary>
        public int CountParams(string pageName)
        {
            if (pageName == null || pageName.Trim().Length == 0)
                return 0;

            // When several pages share the name, their params are counted together.
            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]/prod:Param";
            XmlNodeList nodeList = _xmlBuilder.SelectNodes(exp);
            if (nodeList != null) return nodeList.Count;
            return 0;
        }

        /// <summary>
        /// Add a new param
        /// </summary>
        public void AddParam(string pageName, Param param)
        {
            if (pageName == null || pageName.Trim().Length == 0 || param == null)
                return;

            //Page existed, add param into it
            //Check if same name param existed
            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]/prod:Param[prod:Name=" + XPathLiteral(param.Name) + "]";
            XmlElement xml = (XmlElement)_xmlBuilder.SelectSingleNode(exp);
            if (xml != null) return; //Param already existed

            // Duplicates are judged by Name only; a param with a new Name but an existing display
            // name is still added.
            xml = Param2Element(param);
            if (xml != null)
            {
                string locExp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]";
                // The new element goes to XmlBuilder with the page's XPath as its location.
                _xmlBuilder.AddElement(xml, locExp);
            }
        }

        /// <summary>
        /// Update a param
        /// </summary>
        public void UpdateParam(string pageName, string paramName, Param param)
        {
            if (pageName == null || pageName.Trim().Length == 0
                || paramName == null || paramName.Trim().Length == 0 || param == null)
                return;

            // The replacement is built first and located by the old paramName, so param.Name may
            // differ from it and a param can be renamed this way.
            XmlElement xml = Param2Element(param);
            if (xml != null)
            {
                string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]/prod:Param[prod:Name=" + XPathLiteral(paramName) + "]";
                _xmlBuilder.UpdateElement(xml, exp);
            }
        }

        /// <summary>
        /// Remove a param
        /// </summary>
        public void RemoveParam(string pageName, string paramName)
        {
            if (pageName == null || pageName.Trim().Length == 0
                || paramName == null || paramName.Trim().Length == 0)
                return;

            string exp = "//prod:Page[@displayname=" + XPathLiteral(GetStoredKey(pageName)) + "]/prod:Param[prod:Name=" + XPathLiteral(paramName) + "]";
            _xmlBuilder.RemoveElement(exp);
        }

        #region Private Method

        /// <summary>
        /// Quote a value as an XPath string literal
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // XPath 1.0 string literals have no escape, so the quoting is chosen from the content:
            // text without ' is wrapped in single quotes, text with ' but no " goes in double
            // quotes, and text with both is split into concat parts, so a'b"c becomes
            // concat('a',"'",'b"c'); null gives ''.
            if (value == null) return "''";
            if (!value.Contains("'")) return "'" + value + "'";
            if (!value.Contains("\"")) return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Translate stored key when read from xml file
        /// </summary>
        private string TranslateStoredKey(string name)
        {
            // With AutoTranslate off, the stored text is returned as it is; blank names become
            // null.
            if (!AutoTranslate) return name;
            if (name == null || name.Trim().Length == 0)
                return null;

            string langKey = name;
            // Every $ marker added by GetStoredKey is stripped, so "$Key$" is looked up as "Key".
            langKey = langKey.Replace("$", "");
            string translated = LangHelper.GetLangByKey(null, langKey, "");
            //如果找不到翻译，或者翻译无效，就返回原始key
            if (translated == null || translated.Trim().Length == 0 || translated == "undefined")
                translated = name;
            return translated;
        }

        /// <summary>
        /// Get stored key when save attribute into xml
        /// </summary>
        private string GetStoredKey(string name)
        {
            // With AutoTranslate off, the name is stored as given; a blank name gives null, which
            // XPathLiteral turns into ''.
            if (!AutoTranslate) return name;
            if (name == null || name.Trim().Length == 0)
                return null;

            // When Translator finds a key for the display text, the key is wrapped in $ so that
            // TranslateStoredKey can recognise it; otherwise the text itself is stored.
            string key = Translator.GetInstance().GetKey(name);

            if (key != null && key.Trim().Length > 0)
                return "$" + key + "$";
            else
                return name;

        }

        /// <summary>
        /// Parse xml node to param instance
        /// </summary>
        private Param Element2Param(XmlNode paramNode)
        {
            if (paramNode == null) return null;

            Param param = new Param();
            //Page name is store key
            param.DisplayName = TranslateStoredKey(paramNode.Attributes["displayname"].Value);

            // Each child element becomes one property value, in whatever order the children
            // appear.
            foreach (XmlNode childNode in paramNode.ChildNodes)
            {
                //如果包含有2个及以上的子节点，或唯一子节点是元素，说明是Radio类型
                if (childNode.ChildNodes.Count > 1
                    || (childNode.ChildNodes.Count == 1 && childNode.FirstChild.NodeType == XmlNodeType.Element))
                {
                    List<Item> itemList = new List<Item>();
                    foreach (XmlNode itemNode in childNode.ChildNodes)
                    {
                        Item item = new Item();
                        // Each Item element must have a displayname attribute, like the Param
                        // itself.
                        item.DisplayName = TranslateStoredKey(itemNode.Attributes["displayname"].Value);
                        item.ItemValue = itemNode.InnerText;
                        itemList.Add(item);
                    }
                    param.Value = itemList;
                }
                else
                {
                    // Plain children are matched to a Param property by element name and set to
                    // their text; names with no matching property are ignored. An empty element,
                    // such as a Value written from an empty item list, comes back here as an empty
                    // string.
                    PropertyInfo info = param.GetType().GetProperty(childNode.Name);
                    if (info != null)
                        info.SetValue(param, childNode.InnerText);
                }
            }
            return param;
        }

        /// <summary>
        /// Parse param to a xml node
        /// </summary>
        private XmlElement Param2Element(Param param)
        {
            if (param == null) return null;

            XmlElement element = _xmlBuilder.CreateElement("Param");

            // DisplayName goes into an attribute in stored-key form and is skipped in the property
            // loop below.
            element.SetAttribute("displayname", GetStoredKey(param.DisplayName));

            PropertyInfo[] properties = param.GetType().GetProperties();

            if (properties != null && properties.Length > 0)
            {
                foreach (PropertyInfo property in properties)
                {
                    if (property.Name == "DisplayName")
                    {
                        continue;
                    }

                    // Every other public property becomes a child element named after it, so that
                    // Element2Param can map it back; a null property still yields an empty
                    // element.
                    XmlElement xmlInfo = _xmlBuilder.CreateElement(property.Name);
                    object value = property.GetValue(param);
                    if (value != null)
                    {
                        //All the values needs to be encode.
                        if (value is string)
                        {
                            xmlInfo.InnerText = value.ToString();
                        }
                        else
                        {
                            #region Radio Value

                            RadioItemList valueObj = null;
                            //if deserialized the item is JArray type
                            if (value is List<Item>)
                            {
                                List<Item> items = (List<Item>)value;
                                valueObj = new RadioItemList();
                                valueObj.Items = items;
                            }
                            else
                            {
                                // Any other object is converted with ToString and parsed as JSON
                                // for a RadioItemList, so it must describe an object with an Items
                                // array.
                                valueObj = JsonConvert.DeserializeObject<RadioItemList>(value.ToString());
                            }
                            foreach (Item item in valueObj.Items)
                            {
                                //Create item of param's value
                                XmlElement itemNode = _xmlBuilder.CreateElement("Item");
                                // Item names are stored the same way as page and param names.
                                itemNode.SetAttribute("displayname", GetStoredKey(item.DisplayName));
                                itemNode.InnerText = item.ItemValue;
                                xmlInfo.AppendChild(itemNode);
                            }

                            #endregion
                        }
                    }

                    element.AppendChild(xmlInfo);
                }
            }
            return element;
        }
        #endregion
    }
}
