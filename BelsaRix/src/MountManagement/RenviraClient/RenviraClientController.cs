using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelsaRix.Ipc.Cmd;
using BelsaRix.Ipc.NamedPipes;
using BelsaRix.Config;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Network;

namespace BelsaRix.MountManagement.RenviraClient
{
    /// <summary>
    /// Installs, starts, stops and checks an account's RENVIRA client (SolmeRo.exe). The client
    /// runs from the account's folder as "mono SolmeRo.exe &lt;FlmConfig.xml path&gt;" and
    /// listens on the pipe RenviraClient_&lt;user&gt;.
    /// </summary>
    public class RenviraClientController
    {
        private const int DEFAULT_SIP_PORT = 5060;
        private const int START_CHECK = 1000;
        private const int STOP_WAIT = 5000;
        private const int POLL_INTERVAL = 200;

        private static readonly object _configLock = new object();

        /// <summary>
        /// Installs the client for the account if missing and writes its config: owner id, user
        /// name, pipe, a free SIP port (5060 upward, not used by another account's client) and
        /// the server address its web socket binds to. An existing config keeps its port unless
        /// that is taken while the client is not running.
        /// </summary>
        public bool AddNewRenviraClient(string userId, string username, string serverIp)
        {
            if (string.IsNullOrEmpty(username))
                return false;
            bool installed = RenviraClientUtil.InstallClient(username, false);
            lock (_configLock)
            {
                FlmConfig config = GetRenviraClientInfo(username);
                if (config == null)
                {
                    config = new FlmConfig(userId, username, AllocateSipPort(GetOtherSipPorts(username)));
                }
                else
                {
                    config.UserId = userId;
                    config.Username = username;
                    config.PipeName = RenviraClientUtil.GetPipeName(username);
                    if (!RenviraClientOnline(username))
                    {
                        HashSet<int> otherPorts = GetOtherSipPorts(username);
                        if (config.SipPort <= 0 || PortUtil.PortInUse(config.SipPort) || otherPorts.Contains(config.SipPort))
                            config.SipPort = AllocateSipPort(otherPorts);
                    }
                }
                if (!string.IsNullOrEmpty(serverIp))
                    config.WebSocketSrv = serverIp;
                else if (string.IsNullOrEmpty(config.WebSocketSrv))
                    config.WebSocketSrv = NetworkUtil.GetLocalIp();
                RenviraClientConfigList newList = new RenviraClientConfigList();
                newList.Add(config);
                try
                {
                    newList.Write(RenviraClientUtil.GetUserFlmCfgFile(username));
                }
                catch (Exception ex)
                {
                    Logger.Trace("RenviraClient", "Failed to write client config of " + username + ": " + ex.Message, false, LogType.WARN);
                    return false;
                }
            }
            return installed;
        }

        /// <summary>
        /// Starts the account's client unless it runs. True when it answers already, a process
        /// of it is running, or the new process is still alive after START_CHECK.
        /// </summary>
        public bool StartRenviraClient(string username)
        {
            if (string.IsNullOrEmpty(username))
                return false;
            if (RenviraClientOnline(username))
                return true;
            string configFile = RenviraClientUtil.GetUserFlmCfgFile(username);
            if (!File.Exists(configFile))
                return false;
            string exe = RenviraClientUtil.GetClientExe(username);
            if (!File.Exists(exe) && !RenviraClientUtil.InstallClient(username, false))
                return false;
            if (ExeLauncher.FindProcesses(exe).Count > 0)
                return true;
            NamedPipeWrapper.RemoveStalePipe(RenviraClientUtil.GetPipeName(username));
            string dir = RenviraClientUtil.GetClientDir(username);
            Process process = ExeLauncher.Start(exe, ExeLauncher.Quote(Path.GetFullPath(configFile)), dir);
            if (process == null)
                return false;
            using (process)
            {
                if (process.WaitForExit(START_CHECK))
                {
                    Logger.Trace("RenviraClient", "Client of " + username + " exited at start with code " + process.ExitCode, false, LogType.WARN);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks the account's client to end (Power.ShutDown) and ends its process if it does not
        /// within STOP_WAIT. True when a running client was stopped.
        /// </summary>
        public bool StopRenviraClient(string username)
        {
            if (string.IsNullOrEmpty(username))
                return false;
            string exe = RenviraClientUtil.GetClientExe(username);
            string pipeName = RenviraClientUtil.GetPipeName(username);
            bool online = RenviraClientOnline(username);
            if (!online && ExeLauncher.FindProcesses(exe).Count == 0)
                return false;
            if (online)
            {
                Cmd cmd = new Cmd();
                cmd.ClassName = "Power";
                cmd.MethodName = "ShutDown";
                // The client exits without replying, so the send itself reports failure.
                new CmdController().CmdSend(pipeName, new List<Cmd>() { cmd });
            }
            ExeLauncher.WaitForExit(exe, STOP_WAIT, POLL_INTERVAL);
            bool stopped = ExeLauncher.Kill(exe);
            NamedPipeWrapper.RemoveStalePipe(pipeName);
            return stopped && !RenviraClientOnline(username);
        }

        /// <summary>
        /// True when the account's client answers Power.CheckOnline with "True".
        /// </summary>
        public bool RenviraClientOnline(string username)
        {
            if (string.IsNullOrEmpty(username))
                return false;
            Cmd cmd = new Cmd();
            cmd.ClassName = "Power";
            cmd.MethodName = "CheckOnline";
            CmdController controller = new CmdController();
            return controller.CmdSend(RenviraClientUtil.GetPipeName(username), new List<Cmd>() { cmd })
                && controller.ResponseData == "True";
        }

        /// <summary>
        /// The account's client config; null when it has none.
        /// </summary>
        public FlmConfig GetRenviraClientInfo(string username)
        {
            RenviraClientConfigList list = RenviraClientUtil.GetUserFlmCfgList(username);
            return list.FirstOrDefault(x => x.Username == username) ?? list.FirstOrDefault();
        }

        private static HashSet<int> GetOtherSipPorts(string username)
        {
            HashSet<int> ports = new HashSet<int>();
            foreach (string user in RenviraClientUtil.GetClientUsers())
            {
                if (user == username)
                    continue;
                foreach (FlmConfig config in RenviraClientUtil.GetUserFlmCfgList(user))
                {
                    ports.Add(config.SipPort);
                }
            }
            return ports;
        }

        /// <summary>
        /// The first SIP port from 5060 upward that is neither in used (the other accounts'
        /// ports) nor in use.
        /// </summary>
        private static int AllocateSipPort(HashSet<int> used)
        {
            int port = DEFAULT_SIP_PORT;
            for (int i = 0; i < 65535 && (used.Contains(port) || PortUtil.PortInUse(port)); i++)
            {
                port = PortUtil.GetNextPort(port);
            }
            return port;
        }
    }
}
