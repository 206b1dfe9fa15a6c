using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using BelsaRix.Ipc.NamedPipes;
using BelsaRix.Config;
using BelsaRix.Modules.Log;
using BelsaRix.MountManagement.PhonebookServer;
using BelsaRix.MountManagement.RecordServer;

namespace BelsaRix.MountManagement
{
    /// <summary>
    /// Starts (enables) and stops (disables) the mounted components. A component is started as
    /// its exe in its own folder, without arguments (it reads ComponentConfig.xml beside it), and
    /// counts as running once it answers on its pipe. Stopping asks it to end (Power.ShutDown)
    /// and ends its process if it does not.
    /// </summary>
    public class ComponentManager
    {
        private const int START_WAIT = 10000;
        private const int STOP_WAIT = 5000;
        private const int POLL_INTERVAL = 500;

        private ComponentRegister _register = null;

        public ComponentManager()
        {
        }

        /// <summary>
        /// Uses the given register for its own component; others get their own register.
        /// </summary>
        public ComponentManager(ComponentRegister register)
        {
            _register = register;
        }

        /// <summary>
        /// The installed components, with their status (enabled, running) filled in.
        /// </summary>
        public List<ComponentInfo> GetComponentList()
        {
            List<ComponentInfo> list = new List<ComponentInfo>();
            foreach (ComponentInfo info in ComponentList.RegisteredComponentList)
            {
                ComponentRegister register = GetRegister(info.Identify);
                if (register == null)
                    continue;
                register.FillComponentStatus();
                if (register.CurrentComponentInfo != null && register.CurrentComponentInfo.Existed)
                    list.Add(register.CurrentComponentInfo);
            }
            return list;
        }

        /// <summary>
        /// Marks the component enabled in its config and starts it unless it runs; true when it
        /// answers on its pipe within START_WAIT. False when it is not installed.
        /// </summary>
        public bool EnableComponent(string identify)
        {
            ComponentRegister register = GetRegister(identify);
            if (register == null)
                return false;
            register.FillComponentStatus();
            ComponentInfo info = register.CurrentComponentInfo;
            if (info == null || !info.Existed)
                return false;
            if (info.IsRunning)
            {
                // Regenerating the config now would move its port away from the running one.
                if (!info.Enable)
                    info.Enable = SetConfigEnable(info, true);
                return true;
            }
            register.GenerateComponentConfig(info);
            string exe = info.ComponentFullPath + "/" + info.ComponentExe;
            Process process = null;
            // A process already starting is waited for instead of starting a second one.
            if (ExeLauncher.FindProcesses(exe).Count == 0)
            {
                NamedPipeWrapper.RemoveStalePipe(info.PipeName);
                process = ExeLauncher.Start(exe, null, info.ComponentFullPath);
                if (process == null)
                    return false;
            }
            info.IsRunning = WaitOnline(register, info, process);
            if (process != null)
                process.Dispose();
            if (info.IsRunning)
                return true;
            Logger.Trace("MountManagement", "Component " + identify + " did not come online on pipe " + info.PipeName, false, LogType.WARN);
            return false;
        }

        /// <summary>
        /// Marks the component disabled in its config and stops it; true when it no longer runs.
        /// </summary>
        public bool DisableComponent(string identify)
        {
            ComponentRegister register = GetRegister(identify);
            if (register == null)
                return false;
            register.FillComponentStatus();
            ComponentInfo info = register.CurrentComponentInfo;
            if (info == null || !info.Existed)
                return false;
            SetConfigEnable(info, false);
            info.Enable = false;
            string exe = info.ComponentFullPath + "/" + info.ComponentExe;
            if (info.IsRunning)
            {
                string respJson;
                register.ExecuteCmdCommands("Power", "ShutDown", null, out respJson);
            }
            ExeLauncher.WaitForExit(exe, STOP_WAIT, POLL_INTERVAL);
            ExeLauncher.Kill(exe);
            NamedPipeWrapper.RemoveStalePipe(info.PipeName);
            info.IsRunning = register.IsComponentRunning(info.PipeName);
            return !info.IsRunning;
        }

        /// <summary>
        /// Polls the component's pipe until it answers (true) or START_WAIT passes or the
        /// started process exits (false).
        /// </summary>
        private static bool WaitOnline(ComponentRegister register, ComponentInfo info, Process process)
        {
            int waited = 0;
            while (waited < START_WAIT)
            {
                if (register.IsComponentRunning(info.PipeName))
                    return true;
                if (process != null && process.HasExited)
                    return false;
                Thread.Sleep(POLL_INTERVAL);
                waited += POLL_INTERVAL;
            }
            return false;
        }

        private ComponentRegister GetRegister(string identify)
        {
            if (_register != null && _register.CurrentComponentInfo != null && _register.CurrentComponentInfo.Identify == identify)
                return _register;
            if (identify == RecordRegister.SERVERNAME)
                return new RecordRegister();
            if (identify == PhonebookRegister.SERVER_NAME)
                return new PhonebookRegister();
            return null;
        }

        /// <summary>
        /// Sets Enable of every entry in the component's ComponentConfig.xml (whatever its config
        /// type); true when the file now says so. Without a file the component counts as disabled.
        /// </summary>
        private static bool SetConfigEnable(ComponentInfo info, bool enable)
        {
            string configFile = info.ComponentFullPath + "/" + ComponentConfig.CONFIG_FILE;
            if (!File.Exists(configFile))
                return false;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(configFile);
                bool found = false;
                foreach (XmlNode entry in doc.DocumentElement.ChildNodes)
                {
                    XmlNode node = entry.SelectSingleNode("Enable");
                    if (node != null)
                    {
                        node.InnerText = enable ? "true" : "false";
                        found = true;
                    }
                }
                doc.Save(configFile);
                return found;
            }
            catch (Exception ex)
            {
                Logger.Trace("MountManagement", "Failed to update " + configFile + ": " + ex.Message, false, LogType.WARN);
                return false;
            }
        }
    }
}
