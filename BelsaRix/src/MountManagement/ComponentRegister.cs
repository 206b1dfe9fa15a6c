using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using BelsaRix.Ipc.Cmd;
using BelsaRix.Modules.I18n;

namespace BelsaRix.MountManagement
{
    /// <summary>
    /// Base of a mounted component's register: where the component is installed
    /// (ExtKits/&lt;ComponentDirName&gt;/&lt;ComponentExe&gt; under the web root), whether it runs
    /// (answers Power.CheckOnline on its pipe), and sending it commands over its pipe.
    /// </summary>
    public abstract class ComponentRegister
    {
        public const string COMPONENTS_DIR = "ExtKits";

        /// <summary>
        /// The registered component this register manages (the shared ComponentList entry).
        /// </summary>
        public ComponentInfo CurrentComponentInfo { get; protected set; }

        /// <summary>
        /// Folder the components are installed in: &lt;web root&gt;/ExtKits.
        /// </summary>
        public static string ComponentRootDir
        {
            get
            {
                string root = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(root, COMPONENTS_DIR);
            }
        }

        /// <summary>
        /// Sets CurrentComponentInfo's Existed, Enable, PipeName (from its config) and IsRunning.
        /// </summary>
        public abstract void FillComponentStatus();

        /// <summary>
        /// Writes the component's ComponentConfig.xml, enabled, before it is started.
        /// </summary>
        public abstract void GenerateComponentConfig(ComponentInfo compInfo);

        /// <summary>
        /// The registered component with this identifier (null when unknown), its full path set.
        /// </summary>
        public ComponentInfo GetComponentByIdentify(string identify)
        {
            ComponentInfo info = ComponentList.RegisteredComponentList.FirstOrDefault(x => x.Identify == identify);
            if (info != null)
                info.ComponentFullPath = ComponentRootDir + "/" + info.ComponentDirName;
            return info;
        }

        /// <summary>
        /// True when the component's program is installed in its folder.
        /// </summary>
        public bool ComponentVerify(ComponentInfo compInfo)
        {
            if (compInfo == null || string.IsNullOrEmpty(compInfo.ComponentExe))
                return false;
            string fullPath = compInfo.ComponentFullPath ?? ComponentRootDir + "/" + compInfo.ComponentDirName;
            return File.Exists(fullPath + "/" + compInfo.ComponentExe);
        }

        /// <summary>
        /// True when a program answers Power.CheckOnline on the pipe (any reply but "False").
        /// </summary>
        public bool IsComponentRunning(string pipeName)
        {
            string respJson;
            return SendCommand(pipeName, "Power", "CheckOnline", null, out respJson);
        }

        /// <summary>
        /// Sends one command to the component's pipe. True when it replied with anything but
        /// "False"; respJson is then the reply (a CmdResponse JSON, a number, "True"...). When
        /// it could not be reached or replied "False", respJson is an error text for the user.
        /// </summary>
        public bool ExecuteCmdCommands(string className, string methodName, List<object> args, out string respJson)
        {
            if (CurrentComponentInfo == null)
                FillComponentStatus();
            string pipeName = CurrentComponentInfo == null ? null : CurrentComponentInfo.PipeName;
            return SendCommand(pipeName, className, methodName, args, out respJson);
        }

        private static bool SendCommand(string pipeName, string className, string methodName, List<object> args, out string respJson)
        {
            if (string.IsNullOrEmpty(pipeName))
            {
                respJson = FailText(pipeName);
                return false;
            }
            Cmd cmd = new Cmd();
            cmd.ClassName = className;
            cmd.MethodName = methodName;
            cmd.Params = args;
            CmdController controller = new CmdController();
            if (controller.CmdSend(pipeName, new List<Cmd>() { cmd })
                && !string.Equals(controller.ResponseData.Trim(), "False", StringComparison.OrdinalIgnoreCase))
            {
                respJson = controller.ResponseData;
                return true;
            }
            respJson = FailText(pipeName);
            return false;
        }

        /// <summary>
        /// The user's "operation failed" text; outside the web host (no language file) a plain
        /// English text naming the pipe.
        /// </summary>
        private static string FailText(string pipeName)
        {
            try
            {
                return LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP");
            }
            catch
            {
                return "No reply from component pipe " + pipeName;
            }
        }
    }
}
