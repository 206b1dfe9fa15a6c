/*
 * Sends queued TR-069 style requests to devices (CPEs) and reads the provisioning templates that
 * list which parameter names the web pages may show. Requests go into a per-MAC AcsProcessControl
 * taken from the shared AcsProcessControlManager, which is created and registered on first use.
 * After that the device is told to connect back: by HTTP when it looks reachable, otherwise by UDP
 * and then SIP. The template helpers each load the Common template, walk its module nodes and
 * collect the Name elements under each parameter. GetProvisionNames4Mac then adds copies of the
 * SIP names for each extra line that the device's model template allows.
 */
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using MiraLin.Entity.Device;
using BelsaRix.Core;
using BelsaRix.Modules.Network;
using BelsaRix.Modules.FileIO;
using BelsaRix.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;
using System.Net;

namespace BelsaRix.AcsServer
{
    public class AcsUtil
    {
        /// <summary>
        /// Root paths of the voice profiles. The SIP parameter names in the template refer to
        /// profile 1, and GetProvisionNames4Mac rewrites them under these roots for profiles 2 and
        /// up.
        /// </summary>
        public const string PREFEX = "InternetGatewayDevice.Services.VoiceService.1.VoiceProfile.";
        /// <summary>
        /// Same role as PREFEX, for the vendor-specific branch of the parameter tree.
        /// </summary>
        public const string PREFEX_EXT = "InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile.";

        /// <summary>
        /// Takes the request id from the MAC's process control, so calling this for an unknown MAC
        /// also creates and registers a control for it.
        /// </summary>
        public static string GetRequestId(string mac)
        {
            AcsProcessControl procCtrl = GetAcsProcessControlByMac(mac);
            return procCtrl.GetRequestId(mac);
        }
        /// <summary>
        /// Looks up the process control for a MAC and, when none is found, creates one with the
        /// cwmp-1-0 namespace URN and adds it to the manager. Later calls for the same MAC then
        /// return that registered instance.
        /// </summary>
        public static AcsProcessControl GetAcsProcessControlByMac(string mac)
        {
            AcsProcessControl procCtrl = AcsProcessControlManager.GetInstance().GetProcessControl(mac, true);
            if (procCtrl == null)
            {
                procCtrl = new AcsProcessControl(mac, "urn:dslforum-org:cwmp-1-0");
                procCtrl.Mac = mac;
                AcsProcessControlManager.GetInstance().AddProcessControl(procCtrl);
            }
            return procCtrl;
        }

        /// <summary>
        /// acs to device :
        /// 1) Get Related Parameter Values
        /// 2) Set Parameter Values
        /// 3) Force Provision
        /// 4) Reasume Provision
        /// 5) Force Upgrade
        /// 6) Kick
        /// 7) Reboot
        /// 8) Factory Reset
        /// </summary>
        /// <param name="mac">CPE的mac地址</param>
        /// <param name="methods">请求集合</param>
        /// <param name="user">系统当前用户账户</param>
        public static bool Acs2Device(string mac, List<AbstractMethod> methods, string user)
        {
            // A missing MAC or an empty method list queues nothing and reports failure without
            // contacting the device.
            if (mac == null || methods == null || methods.Count == 0) return false;
            AcsProcessControl procCtrl = GetAcsProcessControlByMac(mac);
            // Methods are queued in list order on the device's process control and are sent when
            // the device next opens a session.
            foreach (AbstractMethod method in methods)
            {
                procCtrl.AddAcsRequestMethod(method);
            }
            // The result only says whether the device was notified. The methods stay queued even
            // when this returns false.
            return NotifyCpe(mac, user); ;
        }

        /// <summary>
        /// True only when the device is known to Manage, has an IP, a server IP is configured, and
        /// the device IP either passes the IPAccessible check or sits on the same LAN subnet as the
        /// server.
        /// </summary>
        public static bool DeviceAccessible(string mac)
        {
            bool accessible = false;
            DeviceEntity dev = null;
            if (Manage.Instance != null)
                dev = Manage.Instance.GetDeviceByMac(mac);
            if (dev != null && dev.Ip != null)
            {
                string serverIp = NetworkUtil.GetServerIp();
                // Without a configured server IP there is nothing to compare the subnet against,
                // so the device counts as not accessible.
                if (serverIp == null || serverIp.Trim().Length == 0) return accessible;
                IPAddress devAddr = IPAddress.Parse(dev.Ip);
                IPAddress serverAddr = IPAddress.Parse(serverIp);
                if (NetworkUtil.IPAccessible(dev.Ip) || NetworkUtil.IsSameLanNet(devAddr, serverAddr))
                {
                    accessible = true;
                }
            }
            return accessible;
        }

        /// <summary>
        /// Tries a direct HTTP notification first, but only when DeviceAccessible says the device
        /// can be reached. If that was skipped or failed, it always tries UDP and then, when a user
        /// and a server IP are known, also tries SIP. The result is true if any attempt that ran
        /// succeeded.
        /// </summary>
        public static bool NotifyCpe(string mac, string user)
        {
            bool notified = false;
            if (DeviceAccessible(mac))
                notified = CpeUtil.NotifyCpeByHttp(mac);
            if (!notified)
            {
                string serverIp = NetworkUtil.GetServerIp();
                int serverPort = NetworkUtil.GetServerPort();
                // Reads the server IP and port above before this call, since they are only needed
                // to build the SIP callback link.
                notified = CpeUtil.NotifyCpeByUdp(mac);
                if (user != null && serverIp != null)
                {
                    // The SIP message carries a link to this server's ACS page, made from the
                    // configured server IP and port plus the fixed path.
                    bool notified1 = CpeUtil.NotifyCpeBySip(mac, user, "http://" + serverIp + ":" + serverPort + "/en-US/Acs/Index");
                    // A failed SIP attempt does not overwrite an earlier UDP success; only a SIP
                    // success is assigned.
                    if (notified1) notified = notified1;
                }
            }
            return notified;
        }
        #region ACS files relevant to display in web pages
        /// <summary>
        /// Line-based lookup rather than an XML parse. The first line containing nodeName anywhere
        /// has the opening and closing tags of that name stripped and is then trimmed. For example,
        /// a line "  &lt;Ver&gt;2.1&lt;/Ver&gt;" with nodeName "Ver" gives "2.1". Returns null when
        /// the file is missing or no line matches.
        /// </summary>
        public static string GetNodeVal(string file, string nodeName)
        {
            string val = null;
            if (File.Exists(file))
            {
                StreamReader sr = new StreamReader(file);
                string strLine = null;
                while ((strLine = sr.ReadLine()) != null)
                {
                    if (strLine.Contains(nodeName))
                    {
                        strLine = strLine.Replace("<" + nodeName + ">", "");
                        strLine = strLine.Replace("</" + nodeName + ">", "");
                        val = strLine.Trim();
                        break;
                    }
                }
                sr.Close();
            }
            return val;
        }
        /// <summary>
        /// Returns every parameter name from the Common template. For a known device whose model
        /// template sets max_sip_line above 1, it also adds the SIP names once for each extra line,
        /// with the profile number shifted. Returns null when the Common template gives no names.
        /// </summary>
        public static List<string> GetProvisionNames4Mac(string mac)
        {
            List<string> provs = GetParameterNames();
            if (provs == null || provs.Count == 0) return null;
            if (mac != null && mac.Trim().Length > 0)
            {
                DeviceEntity dev = null;
                if (Manage.Instance != null)
                    dev = Manage.Instance.GetDeviceByMac(mac);
                if (dev != null)
                {
                    // The model template is looked up by the device's Model value under the
                    // ProvisionUiTmps/Models folder.
                    FileModel fileModel = new FileModel(null, "ProvisionUiTmps/Models");
                    string filePath = fileModel.GetFilePath(dev.Model);
                    if (File.Exists(filePath))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        // With no resolver, loading does not fetch external DTDs or entities
                        // referenced by the template.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.Load(filePath);
                        XmlElement rootElem = xmlDoc.DocumentElement;
                        // Only the children of the root's first child are searched for
                        // max_sip_line.
                        XmlNode userNode = rootElem.FirstChild;
                        int sipCount = 1;
                        foreach (XmlNode node in userNode.ChildNodes)
                        {
                            if (node.Name == "max_sip_line")
                            {
                                try
                                {
                                    // A value that does not parse leaves sipCount at 1, so no
                                    // extra SIP lines are added.
                                    sipCount = int.Parse(node.InnerText);
                                }
                                catch
                                {
                                }
                                // Stops at the first max_sip_line element; any later ones are
                                // ignored.
                                break;
                            }
                        }
                        if (sipCount > 1)
                        {
                            List<string> sipProvs = GetSipParameterNames();
                            if (sipProvs != null && sipProvs.Count > 0)
                            {
                                //start form 2
                                for (int index = 1; index < sipCount; index++)
                                {
                                    foreach (string para in sipProvs)
                                    {
                                        string newPara = null;
                                        // The profile 1 root is swapped for the root of profile
                                        // index+1. With max_sip_line 3, index runs 1 and 2, so
                                        // each SIP name is added again under VoiceProfile.2 and
                                        // VoiceProfile.3. Names under neither root are skipped.
                                        if (para.StartsWith(PREFEX))
                                            newPara = para.Replace("InternetGatewayDevice.Services.VoiceService.1.VoiceProfile.1", PREFEX + (index + 1));
                                        else if (para.StartsWith(PREFEX_EXT))
                                            newPara = para.Replace("InternetGatewayDevice.X_VENDOR_SPECIFIC.Services.VoiceService.1.VoiceProfile.1", PREFEX_EXT + (index + 1));
                                        if (newPara != null)
                                            provs.Add(newPara);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return provs;
        }
        /// <summary>
        /// 获取SIP的可配置项
        /// </summary>
        public static List<string> GetSipParameterNames()
        {
            // Returns null when the Common template file is missing, and an empty list when it
            // exists but has no module with displayname "SIP".
            List<string> paraValues = null;
            AcsUtil provisionRelevant = new AcsUtil();
            XmlDocument xmlDoc = provisionRelevant.GetCommonFile();
            if (xmlDoc != null)
            {
                XmlElement rootElem = xmlDoc.DocumentElement;
                XmlNodeList nodes = rootElem.ChildNodes;
                paraValues = new List<string>();
                foreach (XmlNode node in nodes)
                {
                    XmlNode displayNameNode = null;
                    try
                    {
                        // Attributes is null for non-element children such as comments or text,
                        // and indexing it then throws. The catch leaves displayNameNode null so
                        // that node is skipped.
                        displayNameNode = node.Attributes["displayname"];
                    }
                    catch
                    {
                    }
                    // Several modules may carry the SIP display name; their names are appended in
                    // document order.
                    if (displayNameNode != null && displayNameNode.Value == "SIP")
                    {
                        List<string> values = provisionRelevant.GetNodeParamters(node);
                        if (values != null && values.Count > 0)
                            paraValues.AddRange(values);
                    }
                }
            }
            return paraValues;
        }
        /// <summary>
        /// 获取通用配置的可配置项集合，包括Network，Digit Map，SIP，etc.
        /// </summary>
        public static List<string> GetParameterNames()
        {
            List<string> paraValues = null;
            AcsUtil provisionRelevant = new AcsUtil();
            XmlDocument xmlDoc = provisionRelevant.GetCommonFile();
            if (xmlDoc != null)
            {
                XmlElement rootElem = xmlDoc.DocumentElement;
                XmlNodeList nodes = rootElem.ChildNodes;
                paraValues = new List<string>();
                foreach (XmlNode node in nodes)
                {
                    List<string> values = provisionRelevant.GetNodeParamters(node);
                    if (values != null && values.Count > 0)
                        paraValues.AddRange(values);
                }
            }
            return paraValues;
        }
        /// <summary>
        /// 获取制定模块的可配置项
        /// </summary>
        public static List<string> GetParameterNamesByModules(string[] moduleNames)
        {
            // No modules requested gives null, the same result as a missing template.
            if (moduleNames == null || moduleNames.Length == 0) return null;
            List<string> paraValues = null;
            AcsUtil provisionRelevant = new AcsUtil();
            XmlDocument xmlDoc = provisionRelevant.GetCommonFile();
            if (xmlDoc != null)
            {
                XmlElement rootElem = xmlDoc.DocumentElement;
                XmlNodeList nodes = rootElem.ChildNodes;
                paraValues = new List<string>();
                foreach (XmlNode node in nodes)
                {
                    XmlNode displayNameNode = null;
                    try
                    {
                        displayNameNode = node.Attributes["displayname"];
                    }
                    catch
                    {
                    }
                    // Matching is exact and case-sensitive against the displayname attribute.
                    // Modules without the attribute never match.
                    if (displayNameNode != null && moduleNames.Contains(displayNameNode.Value))
                    {
                        List<string> values = provisionRelevant.GetNodeParamters(node);
                        if (values != null && values.Count > 0)
                            paraValues.AddRange(values);
                    }
                }
            }
            return paraValues;
        }

        /// <summary>
        /// Lists the non-empty displayname values of the top-level modules in document order. These
        /// are the values GetParameterNamesByModules accepts.
        /// </summary>
        public static List<string> GetParameterModuleNames()
        {
            List<string> paraValues = null;
            AcsUtil provisionRelevant = new AcsUtil();
            XmlDocument xmlDoc = provisionRelevant.GetCommonFile();
            if (xmlDoc != null)
            {
                XmlElement rootElem = xmlDoc.DocumentElement;
                XmlNodeList nodes = rootElem.ChildNodes;
                paraValues = new List<string>();
                foreach (XmlNode node in nodes)
                {
                    XmlNode displayNameNode = null;
                    try
                    {
                        displayNameNode = node.Attributes["displayname"];
                    }
                    catch
                    {
                    }
                    if (displayNameNode != null && displayNameNode.Value != null && displayNameNode.Value != string.Empty)
                    {
                        paraValues.Add(displayNameNode.Value);
                    }
                }
            }
            return paraValues;
        }

        /// <summary>
        /// Expects module &gt; parameter &gt; Name nesting and returns the text of every Name
        /// element two levels down. Returns null for a module with no children, which the callers
        /// treat the same as an empty list.
        /// </summary>
        private List<string> GetNodeParamters(XmlNode xmlNode)
        {
            List<string> paraValues = null;
            XmlNodeList nodes1 = xmlNode.ChildNodes;
            if (nodes1 != null && nodes1.Count > 0)
            {
                paraValues = new List<string>();
                //xmlnode paranames node
                foreach (XmlNode node1 in nodes1)
                {
                    //xmlnode paraname
                    if (node1.ChildNodes != null && node1.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode node2 in node1.ChildNodes)
                        {
                            if (node2.Name == "Name")
                            {
                                paraValues.Add(node2.InnerText);
                            }
                        }
                    }
                }
            }
            return paraValues;
        }
        /// <summary>
        /// Each public helper loads the template again on every call; returns null when the Common
        /// file does not exist under ProvisionUiTmps.
        /// </summary>
        private XmlDocument GetCommonFile()
        {
            FileModel fileModel = new FileModel(null, "ProvisionUiTmps");
            string file = fileModel.GetFilePath("Common");
            XmlDocument xmlDoc = null;
            if (File.Exists(file))
            {
                xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(file);
            }
            return xmlDoc;
        }

       
        #endregion
    }

}
