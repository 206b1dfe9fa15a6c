/*
 * Builds a provisioning detail file for models with more than one SIP line by copying the page
 * named SIP1 once for each extra line. GenerateDetails loads the source XML, takes the first
 * top-level node named doc, finds its first child page whose displayname is SIP1, and appends
 * renamed clones whose parameter paths point at the matching VoiceProfile index. The result is
 * saved under DetailTmps, named from the user id and a time stamp. When nothing is cloned, the
 * source path is returned unchanged. MInfo, loaded by the ProvisionProvider constructor, supplies
 * the line count.
 */
using BelsaRix.Modules.FileIO;
using System.Xml;
using TimeUtil = BelsaRix.Utils.TimeUtil;

namespace BelsaRix.Modules.Provision
{
    /// <summary>
    /// Generate pkg details according to its max sipline
    /// </summary>
    public class DetailProvider : ProvisionProvider
    {
        #region Constants

        const string SIP_1 = "SIP1";
        const string PAGE = "Page";
        const string DISP_NAME = "displayname";
        const string ROOT = "doc";
        const string SIP_PREFEX = "SIP";
        #endregion

        string _userId = null;

        public DetailProvider(string model, string userId) : base(model)
        {
            _userId = userId;
        }

        /// <summary>
        /// Deep copy sip1 node,
        /// remap the the new node match new sipline, then append it to father node.
        /// </summary>
        /// <returns>If success, return the full file path of detail</returns>
        public string GenerateDetails(string srcFile)
        {
            // Without model info, or with a single line, there is nothing to copy.
            if (MInfo == null || MInfo.SipLine == 1) return srcFile;
            if (System.IO.File.Exists(srcFile))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(srcFile);
                XmlNode rootNode = GetNode(xmlDoc.ChildNodes, ROOT);
                if (rootNode == null) return srcFile;


                XmlNodeList childNodes = rootNode.ChildNodes;
                if (childNodes == null || childNodes.Count == 0) return srcFile;

                bool isChanged = false;
                // Every child of the root must carry a displayname attribute, or reading Value
                // throws. Only the first SIP1 page is copied; the loop breaks right after the
                // clones are appended, so it does not go on over the list it has just grown.
                foreach (XmlNode item in childNodes)
                {
                    //如果Page中的displayname属性为SIP1，则开始复制
                    string attrValue = item.Attributes[DISP_NAME].Value;
                    if (attrValue == SIP_1)
                    {
                        // For SipLine 3, i runs 1 and 2 and produces pages SIP2 and SIP3; each
                        // clone is taken from the original SIP1 node, not from the previous clone.
                        for (int i = 1; i < MInfo.SipLine; i++)
                        {
                            XmlNode childNode = item.Clone();
                            childNode.Attributes[DISP_NAME].Value = SIP_PREFEX + (i + 1);

                            //Change name of included param
                            foreach (XmlNode paramNode in childNode.ChildNodes)
                            {
                                string paramName = paramNode.Attributes[DISP_NAME].Value;
                                // Param display names that start with SIP are replaced whole by
                                // the new line's name.
                                if (paramName.StartsWith(SIP_PREFEX))
                                    paramNode.Attributes[DISP_NAME].Value = SIP_PREFEX + (i + 1);

                                //Remap the param path to the voice profile of the new sipline
                                XmlNode nameNode = paramNode.FirstChild;
                                string currentProfileRoot = nameNode.InnerXml;
                                if (currentProfileRoot.StartsWith("InternetGatewayDevice.Services.VoiceService.1.VoiceProfile."))
                                    currentProfileRoot = currentProfileRoot.Replace("InternetGatewayDevice.Services.VoiceService.1.VoiceProfile." + 1
                                        , "InternetGatewayDevice.Services.VoiceService.1.VoiceProfile." + (i + 1));
                                else if (currentProfileRoot.StartsWith("InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile."))
                                    currentProfileRoot = currentProfileRoot.Replace("InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile." + 1
                                        , "InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile." + (i + 1));

                                // Any remaining SIP1 text in the path is renamed as well, after
                                // the VoiceProfile change.
                                currentProfileRoot = currentProfileRoot.Replace(SIP_1, SIP_PREFEX + (i + 1));
                                nameNode.InnerXml = currentProfileRoot;
                            }

                            //Add element to the end of list
                            rootNode.AppendChild(childNode);
                        }

                        isChanged = true;
                        break;
                    }
                }
                if (isChanged)
                {
                    // The file name is the user id followed by the current time stamp, resolved
                    // under DetailTmps.
                    string destFileName = _userId + TimeUtil.CurrentTimeStamp;
                    FileModel dtlFileModel = new FileModel(null, "DetailTmps");
                    destFileName = dtlFileModel.GetFilePath(destFileName);
                    xmlDoc.Save(destFileName);
                    return destFileName;
                }
            }
            return srcFile;
        }
    }
}
