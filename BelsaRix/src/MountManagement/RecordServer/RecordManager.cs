/*
 * Manages the recording server component and queries its recordings over the command channel.
 * RecordRegister keeps the component's settings in ComponentConfig.xml, using only the first list
 * entry, and refreshes its status with the same steps as PhonebookRegister. The audio methods call
 * ExecuteCmdCommands with handler and command names taken from AudioInfoHandler by nameof. They
 * decode CmdResponse JSON whose RespData carries AudioData or AudioDeviceData. GetAudiosByPage
 * first asks GetAudioDeviceList for the user's devices, then pulls every recording page of each
 * device, and finally cuts one page of 100 from the combined result.
 */
using BelsaRix.Ipc.Cmd;
using BelsaRix.Ipc.NamedPipes;
using BelsaRix.Modules.Network;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaRix.MountManagement.RecordServer
{
    /// <summary>
    /// 音频描述信息
    /// </summary>
    public class AudioInfo
    {
        /// <summary>
        /// Filled from the AudioList of AudioData replies; Size and CreateTime are strings, so no
        /// number or date parsing happens here.
        /// </summary>
        public int Id { get; set; }
        public string Path { get; set; }
        public string Size { get; set; }
        public string Owner { get; set; }
        public string  AudioID { get; set; }
        public string RemoteNumber { get; set; }
        public string RemoteName { get; set; }
        public string LocalNumber { get; set; }
        public string LocalName { get; set; }
        public string Dir { get; set; }
        public string CreateTime { get; set; }
    }

    /// <summary>
    /// 设备录音数据传输封装
    /// </summary>
    public class AudioDeviceData
    {
        /// <summary>
        /// 设备数量
        /// </summary>
        public int TotalCount { get; set; }
        /// <summary>
        /// 设备列表
        /// </summary>
        public List<string> MacList { get; set; }
    }

    /// <summary>
    /// 录音数据传输封装
    /// </summary>
    public class AudioData
    {
        /// <summary>
        /// 总数
        /// </summary>
        public int TotalCount { get; set; }
        /// <summary>
        /// 录音列表
        /// </summary>
        public List<AudioInfo> AudioList { get; set; }
    }
    /// <summary>
    /// Settings for one recording server entry stored as an item of RecordServerConfigList; Enable
    /// and PipeName come from the ComponentConfig base.
    /// </summary>
    [Serializable]
    public class RecordServerConfig :ComponentConfig
    {
        /// <summary>
        /// 服务地址
        /// </summary>
        public string ServerAddress { get; set; }
        /// <summary>
        /// 服务端口
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// 认证名
        /// </summary>
        public string AuthName { get; set; }
        /// <summary>
        /// 认证密码
        /// </summary>
        public string AuthPwd { get; set; }
      
    }

    [Serializable]
    public class RecordServerConfigList : System.ComponentModel.BindingList<RecordServerConfig>
    {
        /// <summary>
        /// A single shared serializer defines the XML layout from RecordServerConfig's public
        /// properties.
        /// </summary>
        static System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(RecordServerConfigList));

        /// <summary>
        /// A missing file yields an empty list rather than null; an unreadable file makes
        /// Deserialize throw.
        /// </summary>
        public static RecordServerConfigList Read(string file)
        {
            RecordServerConfigList res = null;
            if (System.IO.File.Exists(file))
            {
                using (System.IO.Stream stream = System.IO.File.OpenRead(file))
                {
                    res = (RecordServerConfigList)serializer.Deserialize(stream);
                }
            }
            else
                res = new RecordServerConfigList();
            return res;
        }

        /// <summary>
        /// Creates the folder if absent, then FileMode.Create overwrites the whole file with this
        /// list.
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

        public RecordServerConfigList() { }
    }
    public class RecordRegister : ComponentRegister
    { 
        public const string SERVERNAME = "RecordServer";
        /// <summary>
        /// Always looks the component up by SERVERNAME and replaces any value already set.
        /// </summary>
        public RecordRegister() {
                 CurrentComponentInfo = GetComponentByIdentify(SERVERNAME);  
        }
        /// <summary>
        /// As in PhonebookRegister, the running check must follow the config read because it uses
        /// the pipe name that the file may have changed.
        /// </summary>
        public override void FillComponentStatus()
        {
            if (CurrentComponentInfo == null)
                CurrentComponentInfo = GetComponentByIdentify(SERVERNAME);
            if (CurrentComponentInfo == null)
                return;
            CurrentComponentInfo.ComponentFullPath =  ComponentRootDir+"/"+ CurrentComponentInfo.ComponentDirName;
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
                    RecordServerConfigList list = RecordServerConfigList.Read(configFile);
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
        /// 注册录音服务地址
        /// </summary>
        /// <param name="serverAddress"></param>
        /// <param name="serverPort"></param>
        /// <param name="authName"></param>
        /// <param name="authPwd"></param>
        /// <returns></returns>
        public bool RegisterServer(string serverAddress, int serverPort,string authName,string authPwd)
        {
            // Rejects a missing component, a null or empty pipe name, a null or empty address and
            // ports below 1.
            if (CurrentComponentInfo == null||CurrentComponentInfo.PipeName==null|| CurrentComponentInfo.PipeName == string.Empty)
                return false;
            if (serverAddress == null || serverAddress == string.Empty || serverPort <1)
                return false;
            string configFile = CurrentComponentInfo.ComponentFullPath + "/ComponentConfig.xml";
            //读取配置
            RecordServerConfigList list = RecordServerConfigList.Read(configFile);
            // The first registration builds and appends an entry; later ones overwrite the first
            // entry's fields and leave any other entries in place.
            if (list.Count == 0)
            {
                RecordServerConfig config = new RecordServerConfig();
                config.ServerAddress = serverAddress;
                config.Port = serverPort;
                config.PipeName = CurrentComponentInfo.PipeName;
                config.AuthName = authName;
                config.AuthPwd = authPwd;
                list.Add(config);
            }
            else
            {
                list[0].ServerAddress = serverAddress;
                list[0].Port = serverPort;
                list[0].PipeName = CurrentComponentInfo.PipeName;
                list[0].AuthName = authName;
                list[0].AuthPwd = authPwd;
            }
            //写到配置文件
            list.Write(configFile);
            return true;
        }

        /// <summary>
        /// 获取录音服务器配置
        /// </summary>
        /// <returns></returns>
        public RecordServerConfig GetRecordServerConfig()
        {
            // Dereferences CurrentComponentInfo without a check; when the file is missing or empty
            // it returns an unsaved default with the local IP and a free port.
            string configFile = CurrentComponentInfo.ComponentFullPath + "/ComponentConfig.xml";
            //读取配置
            RecordServerConfigList list = RecordServerConfigList.Read(configFile);
            if (list == null||list.Count==0)
            {
                //分配端口
                int port = PortUtil.GetNextPort(9999);
                // Advances from the port PortUtil.GetNextPort gives after 9999 until
                // PortUtil.PortInUse reports it free.
                while (PortUtil.PortInUse(port))
                {
                    port = PortUtil.GetNextPort(port);
                }
                RecordServerConfig config = new RecordServerConfig();
                config.ServerAddress = NetworkUtil.GetLocalIp();
                config.Port = port;
                return config;
            }
            else
                return list.FirstOrDefault();
        }


        /// <summary>
        /// 根据分页条件获取音频列表
        /// </summary>
        /// <returns></returns>
        public List<AudioInfo> GetAudiosByPage(string userId,int  page,out int total)
        {
            //获取账号下的录音设备列表
            List<string> macList = this.GetAudioDeviceList( userId);
            // With no devices for the user, total is 0 and the result is null rather than an empty
            // list.
            if (macList == null || macList.Count == 0)
            {
                total = 0;
                return null;
            }

            List<AudioInfo> list = new List<AudioInfo>();
            //根据每一个设备获取其录音
            foreach(string mac in macList)
            {
                //有分页数据，循环获取每页数据
                int pageIndex = 0;
                // Pages are requested from index 0 upward, and the loop ends at the first page
                // whose call fails, whose status is not 200 or whose AudioList is null; records
                // from earlier pages are kept.
                bool pageErr = false;
                List<AudioInfo> deviceInfoList = new List<AudioInfo>();
                do
                {                    
                  
                    List<object> requestArgs = new List<object>();
                    requestArgs.Add(mac);//设备
                    requestArgs.Add(pageIndex);//页数
                    string CmdRespJson;
                    // nameof ties the sent handler and command strings to AudioInfoHandler's
                    // member names, so renaming those members changes what goes over the channel.
                    if (ExecuteCmdCommands(nameof(AudioInfoHandler), nameof(AudioInfoHandler.GetAudiosByPage), requestArgs, out CmdRespJson))
                    {
                        //解析命令执行结果
                        CmdResponse cmdResp = JsonConvert.DeserializeObject<CmdResponse>(CmdRespJson);
                        if (cmdResp.StatusCode == 200)
                        {
                            AudioData dd = JsonConvert.DeserializeObject<AudioData>(cmdResp.RespData);
                            //实际传入分页
                            if (dd.AudioList != null)
                            {
                                deviceInfoList.AddRange(dd.AudioList);
                            }
                            else
                                pageErr = true;
                        }
                        else
                            pageErr = true;
                    }
                    else
                        pageErr = true;
                    //下一页
                    pageIndex++;
                }
                while (pageErr == false);
                //添加到录音结果集
                if(deviceInfoList.Count>0)
                  list.AddRange(deviceInfoList);
            }
            //重置为录音总数
           
            total = list.Count;
            //根据设备的返回结果到 狭义分页的分页
            if (list.Count > page * 100)
            {
                // page is zero-based with 100 records per page: with 250 records, page 2 skips 200
                // and returns the last 50, while page 3 fails the check above.
                list = list.Skip(page * 100).ToList<AudioInfo>();
                list = list.Take(100).ToList<AudioInfo>();
                return list;
            }
                
            // Null here means the requested page lies past the end; total already holds the full
            // record count.
            return null;
        }
        /// <summary>
        /// 查询账户下的录音设备列表
        /// </summary>
        /// <returns></returns>
        public List<string> GetAudioDeviceList(string userId)
        {
            // Collects MACs page by page from index 0 until a call fails, the status is not 200 or
            // MacList is null. It then keeps only MACs whose device has OwnerId equal to userId.
            int pageIndex = 0;
            bool sucessErr = false;
            List<string> deviceMacList = new List<string>();
            do
            {
                List<object> requestArgs = new List<object>();
                requestArgs.Add(pageIndex);
                string CmdRespJson;
                if (ExecuteCmdCommands(nameof(AudioInfoHandler), nameof(AudioInfoHandler.GetDeviceMacByPage), requestArgs, out CmdRespJson))
                {
                    //解析命令执行结果
                    CmdResponse cmdResp = JsonConvert.DeserializeObject<CmdResponse>(CmdRespJson);
                    if (cmdResp.StatusCode == 200)
                    {
                        AudioDeviceData dd = JsonConvert.DeserializeObject<AudioDeviceData>(cmdResp.RespData);
                        //实际传入设备
                        if (dd.MacList != null)
                        {
                            deviceMacList.AddRange(dd.MacList);
                        }
                        else
                            sucessErr = true;
                    }
                    else
                        sucessErr = true;
                }
                else
                    sucessErr = true;
                //下一页
                pageIndex++;
            }
            while (sucessErr == false);
            //账户下的设备列表
            List<string> list = new List<string>();
            if (deviceMacList != null)
            {
                foreach (string mac in deviceMacList)
                {
                    // If Core.Manage.Instance is null or the MAC is unknown, the device is null
                    // and the MAC is skipped, so the result can be empty but is never null.
                    MiraLin.Entity.Device.DeviceEntity _device = Core.Manage.Instance?.GetDeviceByMac(mac);
                    if (_device != null && _device.OwnerId == userId)
                        list.Add(mac);
                }
            }
            //返回账户下的设备列表
            return list;
        }

        /// <summary>
        /// 统计录音条数
        /// </summary>
        /// <returns></returns>
        public long CountAudios(List<string> macList)
        {
            // A null or empty device list counts as 0 without any command.
            if (macList == null||macList.Count==0)
            {
                return 0;
            }
            long total = 0;
            //统计每个设备的录音总条数
            foreach (string mac in macList)
            {
                List<object> requestArgs = new List<object>();
                requestArgs.Add(mac);//设备
                string CmdRespJson;
                if (ExecuteCmdCommands(nameof(AudioInfoHandler), nameof(AudioInfoHandler.CountAudio4Device), requestArgs, out CmdRespJson))
                {
                    //解析录音条数    
                    long count = 0;
                    // This reply is parsed directly as a number, not as a CmdResponse; a failed
                    // call or unparsable reply adds nothing, so replies of 12, text and 30 give
                    // 42.
                    if(long.TryParse(CmdRespJson,out count))
                       total += count;
                }
            }
            //重置为录音总数   
            return total;
        }

        /// <summary>
        /// Ids that do not parse as int or are 0 or below are dropped: "5", "x" and "-2" become
        /// [5], and an empty result sends nothing.
        /// </summary>
        public void DeleteAudios(List<string> idList)
        {
            if (idList == null || idList.Count == 0)
                return;
            List<object> list = new List<object>();
            //将id过滤
            foreach (string id in idList)
            {
                int rid = 0;
                int.TryParse(id, out rid);
                if (rid > 0)
                    list.Add(rid);
            }
            if (list.Count > 0)
            {
                List<object> requestArgs = new List<object>();
                // The whole id list goes as a single argument, not one argument per id, and the
                // command's result is ignored.
                requestArgs.Add(list);
                string CmdRespJson;
                ExecuteCmdCommands(nameof(AudioInfoHandler), nameof(AudioInfoHandler.DeleteAudios), requestArgs, out CmdRespJson);
            }
        }

        /// <summary>
        /// Writes a new file with one enabled entry for compInfo's pipe name. Unlike the phonebook
        /// version, a stored port is reused without a new in-use check, and only a freshly built
        /// default is given a free port.
        /// </summary>
        public override void GenerateComponentConfig(ComponentInfo compInfo)
        {
            RecordServerConfigList list = new RecordServerConfigList();
            RecordServerConfig config =this.GetRecordServerConfig();
            config.Enable = compInfo.Enable =true;
            config.PipeName = compInfo.PipeName;
            list.Add(config);
            list.Write(compInfo.ComponentFullPath + "/ComponentConfig.xml");
        }
    }
}
