/*
 * Manages the phonebook server component. Its settings are kept as an XML list in
 * ComponentConfig.xml under the component directory, and only the first entry of that list is ever
 * read or updated. FillComponentStatus refreshes the component's path, existence, alias, enable
 * flag, pipe name and running state. GetPhonebookConfig returns the stored entry or a fresh
 * default with a free port, and RegisterServer and GenerateComponentConfig write on top of that.
 * Account commands go out through ExecuteCmdCommands and come back as CmdResponse JSON, and every
 * config method needs CurrentComponentInfo to be resolved first because the file path is built
 * from it.
 */
using BelsaRix.Ipc.Cmd;
using BelsaRix.Ipc.NamedPipes;
using BelsaRix.Modules.Network;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BelsaRix.MountManagement.PhonebookServer
{
    /// <summary>
    /// Settings for one phonebook server entry; Enable and PipeName come from the ComponentConfig
    /// base and are set next to these fields.
    /// </summary>
    public class PhonebookConfig : ComponentConfig
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        public string ServerAddress { get; set; }
        /// <summary>
        /// 服务器端口
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// 认证用户名
        /// </summary>
        public string AuthName { get; set; }
        /// <summary>
        /// 认证密码
        /// </summary>
        public string AuthPwd { get; set; }
    }

    [Serializable]
    public class PhonebookConfigList : System.ComponentModel.BindingList<PhonebookConfig>
    {
        /// <summary>
        /// One serializer is built for the list type and shared by Read and Write, so the stored
        /// XML layout follows the public properties of PhonebookConfig.
        /// </summary>
        static System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(PhonebookConfigList));

        /// <summary>
        /// A missing file gives an empty list rather than null, so callers can append a first
        /// entry; a file that exists but is not valid XML for this type makes Deserialize throw.
        /// </summary>
        public static PhonebookConfigList Read(string file)
        {
            PhonebookConfigList res = null;
            if (System.IO.File.Exists(file))
            {
                using (System.IO.Stream stream = System.IO.File.OpenRead(file))
                {
                    res = (PhonebookConfigList)serializer.Deserialize(stream);
                }
            }
            else
                res = new PhonebookConfigList();
            return res;
        }

        /// <summary>
        /// FileMode.Create truncates an existing file, so the whole list replaces what was stored
        /// before.
        /// </summary>
        public void Write(string file)
        {
            string dir = System.IO.Path.GetDirectoryName(file);
            //以Domain特征目录来创建文件夹
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
            using (System.IO.Stream stream = System.IO.File.Open(file, System.IO.FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the list while reading.
        /// </summary>
        public PhonebookConfigList() { }
    }
    /// <summary>
    /// 电话簿账户
    /// </summary>
    public class PhonebookAccount
    {
        /// <summary>
        /// 账户名
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        public byte[] Password { get; set; }

    }

    /// <summary>
    /// The JSON field "count" maps to TotalCount, while DirList has no attribute and is matched by
    /// its property name.
    /// </summary>
    public class DirecotryData
    {
        /// <summary>
        /// 总数
        /// </summary>
        [JsonProperty("count")]
        public int TotalCount { get; set; }
        /// <summary>
        /// 目录列表
        /// </summary>
        public List<PhonebookDirecotry> DirList { get; set; }

    }
    /// <summary>
    /// The JSON fields "count" and "entryList" map to TotalCount and ContactList.
    /// </summary>
    public class ContactData
    {
        /// <summary>
        /// 总数
        /// </summary>
        [JsonProperty("count")]
        public int TotalCount { get; set; }
        /// <summary>
        /// 联系人列表
        /// </summary>
        [JsonProperty("entryList")]
        public List<PhonebookContact> ContactList { get; set; }
    }
    /// <summary>
    /// 电话簿组件注册信息
    /// </summary>
    public class PhonebookRegister : ComponentRegister
    {
        /// <summary>
        /// 组件名
        /// </summary>
        public const string SERVER_NAME = "PhonebookServer";
        /// <summary>
        /// Handler names are the first argument of ExecuteCmdCommands and select which
        /// component-side handler runs the named command.
        /// </summary>
        public const string DIRECTORY_HANDLER = "SylaraIPPhoneDirectoryHandler";
        public const string CONTACT_HANDLER = "DirectoryEntryHandler";
        public const string ACCOUNT_HANDLER = "AccountHandler";
        /// <summary>
        /// Looks the component up by SERVER_NAME only when CurrentComponentInfo is still null, so a
        /// value already set is kept.
        /// </summary>
        public PhonebookRegister() {

            if (CurrentComponentInfo == null)
                CurrentComponentInfo = GetComponentByIdentify(SERVER_NAME);
        }
        
        /// <summary>
        /// Writes a new file holding one enabled entry with compInfo's pipe name, moving the port
        /// forward while it is in use. The settings are read from CurrentComponentInfo's directory
        /// but written under compInfo.ComponentFullPath. Any other entries in an old file are lost.
        /// </summary>
        public override void GenerateComponentConfig(ComponentInfo compInfo)
        {
            PhonebookConfig config = this.GetPhonebookConfig();
            config.Enable = compInfo.Enable = true;
            config.PipeName = compInfo.PipeName;
            while (PortUtil.PortInUse(config.Port))
            {
                config.Port = PortUtil.GetNextPort(config.Port);
            }
            PhonebookConfigList list = new PhonebookConfigList();
            list.Add(config);
            list.Write(compInfo.ComponentFullPath + "/ComponentConfig.xml");
        }
        /// <summary>
        /// Steps run in a fixed order, and the running check comes last because it probes by the
        /// pipe name, which the config file may have just replaced. If the component is not on
        /// disk, only the path and Existed change.
        /// </summary>
        public override void FillComponentStatus()
        {
            if (CurrentComponentInfo == null)
                CurrentComponentInfo = GetComponentByIdentify(SERVER_NAME);
            if (CurrentComponentInfo == null)
                return;
            CurrentComponentInfo.ComponentFullPath = ComponentRootDir + "/" + CurrentComponentInfo.ComponentDirName;
            //验证存在性
            CurrentComponentInfo.Existed = ComponentVerify(CurrentComponentInfo);
            if (CurrentComponentInfo.Existed)
            {
                //先设置默认别名
                if (CurrentComponentInfo.ComponentAlias == null || CurrentComponentInfo.ComponentAlias.Trim().Length == 0)
                    CurrentComponentInfo.ComponentAlias = CurrentComponentInfo.PipeName;
                //验证配置
                string configFile = CurrentComponentInfo.ComponentFullPath + "/ComponentConfig.xml";
                if (System.IO.File.Exists(configFile))
                {
                    //读取配置
                    PhonebookConfigList list = PhonebookConfigList.Read(configFile);
                    // Only the first entry counts; an empty list leaves Enable and PipeName as
                    // they were.
                    if (list != null && list.Count > 0)
                    {
                        CurrentComponentInfo.Enable = list[0].Enable;
                        if (CurrentComponentInfo.PipeName != list[0].PipeName)
                            CurrentComponentInfo.PipeName = list[0].PipeName;
                    }
                }
                //验证运行
                CurrentComponentInfo.IsRunning = IsComponentRunning(CurrentComponentInfo.PipeName);
            }
        }
        /// <summary>
        /// 注册电话簿服务
        /// </summary>
        /// <param name="addr"></param>
        /// <param name="port"></param>
        /// <param name="authName"></param>
        /// <param name="authPwd"></param>
        /// <returns></returns>
        public bool RegisterServer(string addr,int port,string authName,string authPwd)
        {
            // Returns false without touching the file when the component or its pipe name is
            // unknown.
            if (this.CurrentComponentInfo == null || string.IsNullOrEmpty(CurrentComponentInfo.PipeName))
            {
                return false;
            }
            // Rejects a null or blank address and negative ports; port 0 passes this check.
            if(addr == null||addr.Trim().Length==0||port < 0)
            {
                return false;
            }
            string configFile = this.CurrentComponentInfo.ComponentFullPath + "/ComponentConfig.xml";
            //读取配置
            PhonebookConfigList list = PhonebookConfigList.Read(configFile);
            PhonebookConfig config = null;
            // The first registration appends a new entry; later ones overwrite the first entry in
            // place and keep any others.
            if (list.Count == 0)
            {
                config = new PhonebookConfig();
                list.Add(config);
            }
            else
                config = list[0];
            //重置
            config.ServerAddress = addr;
            config.Port = port;
            config.PipeName = CurrentComponentInfo.PipeName;
            config.AuthName = authName;
            config.AuthPwd = authPwd;
            //写到配置文件
            list.Write(configFile);
            return true;
        }

        /// <summary>
        /// 获取电话簿配置
        /// </summary>
        /// <returns></returns>
        public PhonebookConfig GetPhonebookConfig()
        {
            // When nothing is stored, the default built below with the local IP and a free port is
            // returned without being saved.
            string configFile = this.CurrentComponentInfo.ComponentFullPath + "/ComponentConfig.xml";
            //读取配置
            PhonebookConfigList list = PhonebookConfigList.Read(configFile);
            if (list == null || list.Count == 0)
            {
                //分配端口
                int port = PortUtil.GetNextPort(9999);
                // The search starts from what PortUtil.GetNextPort gives after 9999 and advances
                // while PortUtil.PortInUse reports the candidate busy.
                while (PortUtil.PortInUse(port))
                {
                    port = PortUtil.GetNextPort(port);
                }
                PhonebookConfig config = new PhonebookConfig();
                config.ServerAddress = NetworkUtil.GetLocalIp();
                config.Port = port;
                return config;
            }
            else
                return list[0];
        }

        /// <summary>
        /// 添加电话簿账户
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void AddPhonebookAccount(string username,string password)
        {
            // Username and password are sent as positional arguments in that order; the success
            // flag and reply are dropped, so a failed add is not reported.
            List<Object> requestArgs = new List<object>();
            requestArgs.Add(username);//账户名
            requestArgs.Add(password);//密码
            string CmdRespJson;
            ExecuteCmdCommands(ACCOUNT_HANDLER, "AddAccount", requestArgs,out CmdRespJson);
        }

        /// <summary>
        /// 根据账户名获取电话簿账户信息
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public PhonebookAccount GetPhonebookAccount(string username)
        {
            List<Object> requestArgs = new List<object>();
            requestArgs.Add(username);
            string CmdRespJson;
            // Returns null when the command fails or the status is not 200; otherwise RespData
            // holds the account JSON, where Newtonsoft reads the byte-array Password from a base64
            // string.
            if (ExecuteCmdCommands(ACCOUNT_HANDLER, "GetAccountByName", requestArgs, out CmdRespJson))
            {
                CmdResponse cmdResp = JsonConvert.DeserializeObject<CmdResponse>(CmdRespJson);
                if (cmdResp.StatusCode == 200)
                    return JsonConvert.DeserializeObject<PhonebookAccount>(cmdResp.RespData);
            }
            return null;
        }

      
    }
}
