/*
 * Stores device model descriptions as one XML file per model under
 * "RENVIRA_FILES/ProvisionUiTmps/Models" in the application root. File names come from
 * FileModel.StrNameEscaping of the model name, and listing reverses them with StrNameRecover for
 * matching. Each file holds a declaration, a root "doc" element and a "product" element with five
 * child elements for the ModelInfo fields. AddModelInfo writes this layout, UpdateModelInfo
 * rewrites the children in place and GetModelByFile reads it back; GetNode finds the two wrapper
 * elements. ModelInfo carries the values plus a device count and an update time.
 */
using BelsaRix.Modules.FileIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;

namespace BelsaRix.Modules.ModelManagement
{
    public class ModelConfigure
    {
        private const string XML_VERSION = "1.0";
        private const string XML_ENCODE = "UTF-8";
        private const string ROOT_ELEMENT_NAME = "doc";
        private const string ROOT_ELEMENT_ATTR = "http://www.sylara.example/renvira/product";
        private const string ROOT_NODE_NAME = "product";
        private const string FILE_EXTENSION = ".xml";
        private string _filePath = null;

        public ModelConfigure()
        {
            // The directory is created here, so the other methods can build paths inside it
            // without checking.
            _filePath = HttpRuntime.AppDomainAppPath.ToString() + "RENVIRA_FILES/ProvisionUiTmps/Models";

            if (!Directory.Exists(_filePath))
                Directory.CreateDirectory(_filePath);
        }

        public void AddModelInfo(ModelInfo modelInfo)
        {
            if (modelInfo == null) return;
            XmlDocument doc = new XmlDocument();
            // An empty standalone value leaves the standalone attribute out of the declaration.
            XmlDeclaration dec = doc.CreateXmlDeclaration(XML_VERSION, XML_ENCODE, "");
            doc.AppendChild(dec);

            // The root element gets the namespace from ROOT_ELEMENT_ATTR. The readers match
            // elements by Name only, so the namespace plays no part in lookup.
            XmlNode nodeRoot = doc.CreateNode(XmlNodeType.Element, ROOT_ELEMENT_NAME, ROOT_ELEMENT_ATTR);
            doc.AppendChild(nodeRoot);
            XmlNode nodeRootChild = doc.CreateNode(XmlNodeType.Element, ROOT_NODE_NAME, null);
            nodeRoot.AppendChild(nodeRootChild);

            XmlNode nodeModel = doc.CreateNode(XmlNodeType.Element, "model", null);
            nodeModel.InnerText = modelInfo.Model;
            nodeRootChild.AppendChild(nodeModel);

            XmlNode nodeDes = doc.CreateNode(XmlNodeType.Element, "description", null);
            nodeDes.InnerText = modelInfo.Description;
            nodeRootChild.AppendChild(nodeDes);

            XmlNode nodeMaxLine = doc.CreateNode(XmlNodeType.Element, "max_sip_line", null);
            // Int32 and Boolean ToString produce text ("True"/"False" for the flags) that
            // Int32.Parse and Boolean.Parse in GetModelByFile read back.
            nodeMaxLine.InnerText = modelInfo.SipLine.ToString();
            nodeRootChild.AppendChild(nodeMaxLine);

            XmlNode nodeDoorOpen = doc.CreateNode(XmlNodeType.Element, "support_door_open", null);
            nodeDoorOpen.InnerText = modelInfo.SupportDoorOpen.ToString();
            nodeRootChild.AppendChild(nodeDoorOpen);

            XmlNode nodeSupVideo = doc.CreateNode(XmlNodeType.Element, "support_video", null);
            nodeSupVideo.InnerText = modelInfo.SupportVideo.ToString();
            nodeRootChild.AppendChild(nodeSupVideo);

            // The save overwrites any existing file for the same model.
            doc.Save(_filePath + "/" + FileModel.StrNameEscaping(modelInfo.Model) + FILE_EXTENSION);
        }

        /// <summary>
        /// 根据型号更新指定型号的相关信息
        /// </summary>
        /// <param name="modelInfo"></param>
        public void UpdateModelInfo(ModelInfo modelInfo)
        {
            if (modelInfo == null) return;

            // The file is found from modelInfo.Model, so the model name acts as the key and cannot
            // be renamed here.
            string file = _filePath + "/" + FileModel.StrNameEscaping(modelInfo.Model) + FILE_EXTENSION;
            XmlDocument doc = new XmlDocument();
            // With no resolver, external resources referenced by the document are not fetched
            // while loading.
            doc.XmlResolver = null;
            // Unlike GetModelByFile there is no existence check; Load throws when the model has no
            // file.
            doc.Load(file);

            XmlNode nodeFirst = GetNode(doc.ChildNodes, ROOT_ELEMENT_NAME);
            if (nodeFirst == null)    return;

            XmlNode nodeRootChild = GetNode(nodeFirst.ChildNodes, ROOT_NODE_NAME);
            if (nodeRootChild == null)    return;

            XmlNodeList listChild = nodeRootChild.ChildNodes;
            if (listChild == null || listChild.Count == 0)
                return;

            // Only child elements already present are updated; missing ones are not added. If
            // either wrapper element is missing, the method returns without saving.
            foreach (XmlNode node in listChild)
            {
                if (node.Name == "model")
                {
                    node.InnerText = modelInfo.Model;
                }
                else if (node.Name == "description")
                {
                    node.InnerText = modelInfo.Description;
                }
                else if (node.Name == "max_sip_line")
                {
                    node.InnerText = modelInfo.SipLine.ToString();
                }
                else if (node.Name == "support_door_open")
                {
                    node.InnerText = modelInfo.SupportDoorOpen.ToString();
                }
                else if (node.Name == "support_video")
                {
                    node.InnerText = modelInfo.SupportVideo.ToString();
                }
            }

            doc.Save(file);
            
        }

        /// <summary>
        /// 获取所有符合模糊匹配条件的型号
        /// </summary>
        /// <param name="condition">型号名</param>
        /// <returns></returns>
        public List<ModelInfo> GetModelInfos(string condition)
        {
            if (Directory.Exists(_filePath))
            {
                DirectoryInfo dir = new DirectoryInfo(_filePath);
                List<ModelInfo> modelInfos = new List<ModelInfo>();
                FileInfo[] fileInfos = dir.GetFiles();
                foreach(FileInfo file in fileInfos)
                {
                    // Case-sensitive substring match on the recovered file name including ".xml",
                    // so "AB" matches "XAB1.xml" and an empty condition matches every file. Files
                    // whose extension is not exactly ".xml" are skipped.
                    if (!FileModel.StrNameRecover(file.Name).Contains(condition) || file.Extension != FILE_EXTENSION)//进行模糊匹配
                    {
                        continue;
                    }

                    ModelInfo mf = File2Model(file.FullName);//从xml文件获取信息
                    if (mf != null)
                    {
                        // The last write time serves as the update time, formatted so that text
                        // order is time order.
                        mf.SetUpdateTime(file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                        modelInfos.Add(mf);
                    }
                }
                // An empty list means nothing matched; null means the directory was missing.
                return modelInfos;
            }
            return null;
        }

        /// <summary>
        /// 根据型号名删除某个型号的相关信息
        /// </summary>
        /// <param name="modelName"></param>
        public void RemoveModelInfo(string modelName)
        {
            // Removing a model with no file does nothing.
            string file = _filePath + "/" + FileModel.StrNameEscaping(modelName) + FILE_EXTENSION;
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// 根据型号名获得对应的ModelInfo
        /// </summary>
        /// <param name="modelName"></param>
        /// <returns></returns>
        public ModelInfo GetModelInfo(string modelName)
        {
            // A blank name gives null; otherwise the result is null when the file is missing or
            // lacks the expected layout.
            if ((modelName == null || modelName.Trim().Length == 0))
                return null;

            string file = _filePath + "/" + FileModel.StrNameEscaping(modelName) + FILE_EXTENSION;
            ModelInfo model = GetModelByFile(file);

            return model;
        }

        /// <summary>
        /// 获得某个结点
        /// </summary>
        /// <param name="nodeList"></param>
        /// <param name="nodeName"></param>
        /// <returns></returns>
        private XmlNode GetNode(XmlNodeList nodeList, string nodeName)
        {
            if (nodeList == null || nodeList.Count == 0)
                return null;
            if (nodeName == null || nodeName.Trim().Length == 0)
                return null;

            foreach (XmlNode node in nodeList)
            {
                // The first child with the name wins; later duplicates are ignored.
                if (node.Name == nodeName)
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// 从xml获取型号信息
        /// </summary>
        /// <param name="file">目标xml文件的绝对路径</param>
        /// <returns></returns>
        private ModelInfo File2Model(string file)
        {
            // Only adds the blank-path check before GetModelByFile.
            if (file == null || file.Trim().Length == 0)
                return null;

            ModelInfo model = GetModelByFile(file);
            return model;
        }

        private ModelInfo GetModelByFile(string file)
        {
            if (File.Exists(file))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);

                XmlNode nodeFirst = GetNode(doc.ChildNodes, ROOT_ELEMENT_NAME);
                if (nodeFirst == null)
                    return null;

                XmlNode nodeRootChild = GetNode(nodeFirst.ChildNodes, ROOT_NODE_NAME);
                if (nodeRootChild == null)
                    return null;

                XmlNodeList listChild = nodeRootChild.ChildNodes;
                if (listChild == null || listChild.Count == 0)
                    return null;

                // Fields missing from the file keep their defaults (null, 0, false). Unreadable
                // numbers or flags make Parse throw out of GetModelInfo and GetModelInfos.
                ModelInfo modelInfo = new ModelInfo();

                foreach (XmlNode node in listChild)
                {
                    if (node.Name == "model")
                    {
                        modelInfo.Model = node.InnerText;
                    }
                    else if (node.Name == "description")
                    {
                        modelInfo.Description = node.InnerText;
                    }
                    else if (node.Name == "max_sip_line")
                    {
                        modelInfo.SipLine = Int32.Parse(node.InnerText);
                    }
                    else if (node.Name == "support_door_open")
                    {
                        modelInfo.SupportDoorOpen = Boolean.Parse(node.InnerText);
                    }
                    else if (node.Name == "support_video")
                    {
                        modelInfo.SupportVideo = Boolean.Parse(node.InnerText);
                    }
                }

                return modelInfo;
            }
            return null;
        }

    }

    public class ModelInfo
    {
        /// <summary>
        /// These values equal the element names that ModelConfigure writes and reads.
        /// </summary>
        public const string MODEL = "model";
        public const string DESCRIPTION = "description";
        public const string MAX_SIP_LINE = "max_sip_line";
        public const string SUPPORT_DOOR_OPEN = "support_door_open";
        public const string SUPPORT_VIDEO = "support_video";

        public string Model { get; set; }
        public string Description { get; set; }
        public int SipLine { get; set; }
        public bool SupportDoorOpen { get; set; }
        public bool SupportVideo { get; set; }

        /// <summary>
        /// 此model下关联的设备数，默认为0
        /// </summary>
        private int _deviceCount = 0;

        /// <summary>
        /// 修改时间，用于排序
        /// </summary>
        private string _updateTime = null;

        public ModelInfo()
        {
            
        }

        /// <summary>
        /// Starts at 0; nothing in ModelConfigure sets it.
        /// </summary>
        public void SetDeviceCount(int count)
        {
            _deviceCount = count;
        }

        public int DeviceCount 
        {
            get{ return _deviceCount; }
        }

        /// <summary>
        /// GetModelInfos sets it from the file's last write time; GetModelInfo leaves it null.
        /// </summary>
        public void SetUpdateTime(string time)
        {
            _updateTime = time;
        }

        public string UpdateTime
        {
            get{ return _updateTime; }
        }
    }


}
