/*
 * Base for providers that need a device model's extra settings. The constructor stores the model
 * name and immediately reads ProvisionUiTmps/Models/<model>, so MInfo is ready before any subclass
 * constructor body runs. GetModelInfo goes from doc to product to its children and copies model,
 * description, max_sip_line, support_door_open and support_video into a ModelInfo; other elements
 * are ignored. MInfo stays null when the file is missing, or has no doc, no product, or an empty
 * product.
 */
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.ModelManagement;
using System.Xml;


namespace BelsaRix.Modules.Provision
{
    public abstract class ProvisionProvider
    {
        public string Model { get; set; }
        public ModelInfo MInfo { get; private set; }

        public ProvisionProvider(string model)
        {
            this.Model = model;
            GetModelInfo();
        }

        /// <summary>
        /// Get node instance by name
        /// </summary>
        public XmlNode GetNode(XmlNodeList nodeList, string nodeName)
        {
            // Searches only the given list, not deeper levels, and returns the first node with
            // exactly that name.
            if (nodeList == null || nodeList.Count == 0) return null;
            if (nodeName == null || nodeName.Trim().Length == 0) return null;
            foreach (XmlNode node in nodeList)
            {
                if (node.Name == nodeName)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Load additional info for model
        /// </summary>
        private void GetModelInfo()
        {
            FileModel fileModel = new FileModel(null, "ProvisionUiTmps/Models");
            string modelClaDbPath = fileModel.GetFilePath(Model);
            if (System.IO.File.Exists(modelClaDbPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(modelClaDbPath);
                XmlNode rootNode = GetNode(xmlDoc.ChildNodes, "doc");
                if (rootNode == null) return;

                XmlNode productNode = GetNode(rootNode.ChildNodes, "product");
                if (productNode == null) return;

                XmlNodeList childNodes = productNode.ChildNodes;
                if (childNodes == null || childNodes.Count == 0) return;

                MInfo = new ModelInfo();
                foreach (XmlNode item in childNodes)
                {
                    if (item.Name == "model")
                    {
                        MInfo.Model = item.InnerText;
                    }
                    else if (item.Name == "description")
                    {
                        MInfo.Description = item.InnerText;
                    }
                    else if (item.Name == "max_sip_line")
                    {
                        // int.Parse and bool.Parse throw on text they cannot read, and the
                        // exception propagates out of the provider's constructor.
                        MInfo.SipLine = int.Parse(item.InnerText);
                    }
                    else if (item.Name == "support_door_open")
                    {
                        MInfo.SupportDoorOpen = bool.Parse(item.InnerText);
                    }
                    else if (item.Name == "support_video")
                    {
                        MInfo.SupportVideo = bool.Parse(item.InnerText);
                    }
                }
            }
        }
    }
}
