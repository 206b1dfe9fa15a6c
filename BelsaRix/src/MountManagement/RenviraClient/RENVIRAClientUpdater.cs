using System;
using System.IO;
using System.Threading;
using BelsaRix.Config;
using BelsaRix.Modules.Log;

namespace BelsaRix.MountManagement.RenviraClient
{
    /// <summary>
    /// Replaces every account's RENVIRA client with the uploaded RENVIRA_Client.zip. A running
    /// client is stopped, updated and started again only when forced; otherwise it is left as it
    /// is and reported in UpdateFailFile, as is any client whose files could not be replaced.
    /// </summary>
    public class RENVIRAClientUpdater
    {
        private static readonly object _updateLock = new object();
        private bool _force = false;

        public RENVIRAClientUpdater(bool force)
        {
            _force = force;
        }

        /// <summary>
        /// Runs the update in the background (stopping and starting clients takes seconds);
        /// GetUpdateFailRenviraClients reads its outcome from UpdateFailFile.
        /// </summary>
        public void StartUpdate()
        {
            Thread thread = new Thread(Update);
            thread.IsBackground = true;
            thread.Start();
        }

        private void Update()
        {
            lock (_updateLock)
            {
                try
                {
                    bool unpacked = RenviraClientUtil.UnpackPackage();
                    RenviraClientController controller = new RenviraClientController();
                    RenviraClientConfigList failList = new RenviraClientConfigList();
                    foreach (string user in RenviraClientUtil.GetClientUsers())
                    {
                        FlmConfig config = controller.GetRenviraClientInfo(user);
                        if (!unpacked)
                        {
                            failList.Add(config);
                            continue;
                        }
                        bool running = controller.RenviraClientOnline(user)
                            || ExeLauncher.FindProcesses(RenviraClientUtil.GetClientExe(user)).Count > 0;
                        if (running && !_force)
                        {
                            failList.Add(config);
                            continue;
                        }
                        if (running)
                            controller.StopRenviraClient(user);
                        if (!RenviraClientUtil.InstallClient(user, true))
                            failList.Add(config);
                        if (running)
                            controller.StartRenviraClient(user);
                    }
                    if (failList.Count > 0)
                        failList.Write(RenviraClientUtil.UpdateFailFile);
                    else if (File.Exists(RenviraClientUtil.UpdateFailFile))
                        File.Delete(RenviraClientUtil.UpdateFailFile);
                }
                catch (Exception ex)
                {
                    Logger.Trace("RenviraClient", "Client update failed: " + ex.Message, false, LogType.WARN);
                }
            }
        }
    }
}
