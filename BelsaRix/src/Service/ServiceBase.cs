/*
 * Abstract base for installing, starting, stopping, removing and querying a Windows service whose
 * executable lies under the web application's root. On Windows it uses TransactedInstaller and
 * ServiceController. Under Mono it works with a marker file and mono-service processes instead.
 * IsServiceExisted gates Install, StartService, Uninstall and IsServiceRunning, so the marker file
 * or registration must exist before the service can be started.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using BelsaRix.MountManagement;

namespace BelsaRix.Service
{
    /// <summary>
    /// 用作WinService的基类
    /// </summary>
    public abstract class ServiceBase
    {
        /// <summary>
        /// WinService程序的存储路径
        /// </summary>
        public string ServiceFilePath { get; private set; }
        /// <summary>
        /// WinService的名称
        /// </summary>
        public string ServiceName { get; private set; }

        public ServiceBase(string serviceName, string filePath)
        {
            ServiceName = serviceName;
            // The path is joined by plain string concatenation, so filePath must be relative to
            // the application root. It also needs a running HttpRuntime.
            ServiceFilePath = HttpRuntime.AppDomainAppPath.ToString() + filePath;
        }

        /// <summary>
        /// Under Mono there is no service control manager (ServiceController and
        /// TransactedInstaller throw NotImplementedException): a service counts as installed while
        /// the file &lt;ServiceName&gt;.service lies beside its exe, runs under mono-service with the
        /// lock file &lt;ServiceName&gt;.lock there, and is found by its exe path.
        /// </summary>
        private static readonly bool NoServiceManager = ExeLauncher.IsMono;

        private string ServiceMark(string extension)
        {
            // Example: ServiceFilePath ".../bin/Svc.exe", ServiceName "Svc" and ".lock" give
            // ".../bin/Svc.lock".
            return Path.Combine(Path.GetDirectoryName(ServiceFilePath), ServiceName + extension);
        }

        /// <summary>
        /// 安装WinService服务
        /// </summary>
        /// <returns>操作成功与否</returns>
        public bool Install()
        {
            // An existing service counts as success without checking that the executable is still
            // there.
            if (IsServiceExisted()) return true;

            if (!File.Exists(ServiceFilePath)) return false;
            if (NoServiceManager)
            {
                // The marker file stores the exe path as its content; its existence alone is what
                // IsServiceExisted checks.
                File.WriteAllText(ServiceMark(".service"), ServiceFilePath);
                return true;
            }

            //打开安装操作
            using (TransactedInstaller tInstaller = new TransactedInstaller())
            {
                // Registers the service to run as LocalSystem and to start automatically.
                tInstaller.Installers.Add(new ServiceProcessInstaller
                {
                    Account = ServiceAccount.LocalSystem,
                });
                tInstaller.Installers.Add(new ServiceInstaller
                {
                    ServiceName = ServiceName,
                    StartType = ServiceStartMode.Automatic,
                });
                tInstaller.Context = new InstallContext();
                // assemblypath tells the service installer which executable to register.
                tInstaller.Context.Parameters["assemblypath"] = ServiceFilePath;
                tInstaller.Install(new Hashtable());
            }
            return true;
        }

        /// <summary>
        /// 开启WinService服务
        /// </summary>
        public void StartService()
        {
            // Does nothing when the service is not installed; no error is reported.
            if (IsServiceExisted())
            {
                if (NoServiceManager)
                {
                    // mono-service goes to the background at once; the same three attempts apply.
                    for (int times = 0; !IsServiceRunning() && times < 3; ++times)
                    {
                        // -l names the lock file and -d sets the working directory. The launcher
                        // process is disposed at once without waiting, and the loop then checks
                        // again whether the service is running.
                        using (Process.Start("mono-service", "-l:" + ServiceMark(".lock") + " -d:"
                            + Path.GetDirectoryName(ServiceFilePath) + " " + ServiceFilePath)) { }
                        Thread.Sleep(2000);
                    }
                    return;
                }
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    int times = 0;
                    // Up to three attempts, two seconds apart. Start exceptions are swallowed, and
                    // Refresh is needed because ServiceController caches Status.
                    while (sc.Status != ServiceControllerStatus.Running && times < 3)
                    {
                        ++times;
                        try
                        {
                            sc.Start();
                        }
                        catch { }
                        sc.Refresh();
                        Thread.Sleep(2000);
                    }
                }
            }
        }

        /// <summary>
        /// 关闭WinService服务
        /// </summary>
        public void StopService()
        {
            if (NoServiceManager)
            {
                // SIGTERM, as mono-service is stopped: the service's OnStop runs.
                foreach (int pid in ExeLauncher.FindProcesses(ServiceFilePath))
                    using (Process kill = Process.Start("kill", pid.ToString()))
                        kill.WaitForExit();
                return;
            }
            using (ServiceController sc = new ServiceController(ServiceName))
            {
                // Stop is requested only from the Running state and is not waited for; existence
                // is not checked first.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                }
            }
        }

        /// <summary>
        /// 卸载WinService服务
        /// </summary>
        public void Uninstall()
        {
            if (!IsServiceExisted()) return;
            if (NoServiceManager)
            {
                // Uninstalling stops a running service first and waits a while for it to end.
                StopService();
                // Waits up to 50 × 200 ms, about 10 seconds. The marker is deleted afterwards even
                // if the process is still alive.
                for (int i = 0; i < 50 && IsServiceRunning(); i++) Thread.Sleep(200);
                File.Delete(ServiceMark(".service"));
                return;
            }
            using (TransactedInstaller tInstaller = new TransactedInstaller())
            {
                tInstaller.Installers.Add(new ServiceProcessInstaller
                {
                    Account = ServiceAccount.LocalSystem,
                });
                tInstaller.Installers.Add(new ServiceInstaller
                {
                    ServiceName = ServiceName,
                    StartType = ServiceStartMode.Automatic,
                });
                tInstaller.Context = new InstallContext();
                tInstaller.Context.Parameters["assemblypath"] = ServiceFilePath;
                // The installers must match the ones used for Install so that the same service
                // name is removed.
                tInstaller.Uninstall(null);
            }
        }

        /// <summary>
        /// 检查WinService服务是否存在
        /// </summary>
        /// <returns></returns>
        public bool IsServiceExisted()
        {
            if (NoServiceManager) return File.Exists(ServiceMark(".service"));
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                // Service names are compared case-insensitively.
                if (s.ServiceName.ToLower() == ServiceName.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查服务是否已经开启
        /// </summary>
        /// <returns></returns>
        public bool IsServiceRunning()
        {
            if (IsServiceExisted())
            {
                // Under Mono, "running" means at least one process was found for the exe path.
                if (NoServiceManager) return ExeLauncher.FindProcesses(ServiceFilePath).Count > 0;
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            return false;
        }
    }
}
