using System;
using System.Collections.Generic;

namespace BelsaRix.MountManagement
{
    /// <summary>
    /// 组件信息类
    /// </summary>
    public class ComponentInfo
    {
        /// <summary>
        /// 组件别名
        /// </summary>
        public string ComponentAlias { get; set; }
        /// <summary>
        /// 组件目录名
        /// </summary>
        public string ComponentDirName { get; set; }
        /// <summary>
        /// 组件程序名
        /// </summary>
        public string ComponentExe { get; set; }

        /// <summary>
        /// 组件物理全路径
        /// </summary>
        public string ComponentFullPath { get; internal set; }
        /// <summary>
        /// 组件是否在运行
        /// </summary>
        public bool IsRunning { get; internal set; }
        /// <summary>
        /// 组件是否可用
        /// </summary>
        public bool Enable { get; internal set; }
        /// <summary>
        /// 组件是否存在
        /// </summary>
        public bool Existed { get; internal set; }

        /// <summary>
        /// 管道名称
        /// </summary>
        public string PipeName { get; internal set; }

        /// <summary>
        /// 获取组件唯一标识
        /// </summary>
        public string Identify { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="componentIdentify">组件标识</param>
        public ComponentInfo(string componentIdentify)
        {
            // The identifier is fixed at construction. The other runtime flags can only be set
            // inside this assembly.
            this.Identify = componentIdentify;
        }
    }
    /// <summary>
    /// 组件集合
    /// </summary>
    public class ComponentList
    {
        /// <summary>
        /// 录音服务
        /// </summary>
        public static ComponentInfo RecordServer = new ComponentInfo("RecordServer")
        {
            ComponentAlias = "RecordServer",
            ComponentDirName = "RecordServer",
            ComponentExe = "RecordServer.exe",
            PipeName = "RENVIRA_RecordServer"
        };

        /// <summary>
        /// 电话本服务
        /// </summary>
        public static ComponentInfo PhonebookServer = new ComponentInfo("PhonebookServer")
        {
            ComponentAlias = "PhonebookServer",
            ComponentDirName = "PhonebookServer",
            ComponentExe = "PhonebookServer.exe",
            PipeName = "RENVIRA_PhonebookServer"
        };

        /// <summary>
        /// 组件列表
        /// </summary>
        public static List<ComponentInfo> RegisteredComponentList = new List<ComponentInfo>
        {
            RecordServer, PhonebookServer
        };
    }

    /// <summary>
    /// 组件配置类
    /// </summary>
    [Serializable()]
    public class ComponentConfig
    {
        /// <summary>
        /// 配置文件
        /// </summary>
        public const string CONFIG_FILE = "ComponentConfig.xml";
        /// <summary>
        /// 是否可用
        /// </summary>
        public bool Enable { get; set; }
        /// <summary>
        /// 管道名称
        /// </summary>
        public string PipeName { get; set; }
    }
}
