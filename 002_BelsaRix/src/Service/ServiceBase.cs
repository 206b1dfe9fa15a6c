using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Web;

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
            // filePath is concatenated as given onto the web application's root path.
            ServiceFilePath = HttpRuntime.AppDomainAppPath.ToString() + filePath;
        }

        /// <summary>
        /// 安装WinService服务
        /// </summary>
        /// <returns>操作成功与否</returns>
        public bool Install()
        {
            // An existing service with the same name counts as success, even if it runs a
            // different executable.
            if (IsServiceExisted()) return true;

            if (!File.Exists(ServiceFilePath)) return false;

            //打开安装操作
            using (TransactedInstaller tInstaller = new TransactedInstaller())
            {
                // The service is registered to run as LocalSystem and to start automatically.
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
                // assemblypath tells the installer which executable the service entry launches.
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
            if (IsServiceExisted())
            {
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    int times = 0;
                    // There are at most three attempts, 2 seconds apart, and exceptions from Start
                    // are ignored. The caller is not told whether the service ended up running.
                    while (sc.Status != ServiceControllerStatus.Running && times < 3)
                    {
                        ++times;
                        try
                        {
                            sc.Start();
                        }
                        catch { }
                        // ServiceController caches Status, so Refresh is required for the loop
                        // condition to see a change.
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
            // Call this only when the service exists, because reading Status of a missing service
            // throws InvalidOperationException.
            using (ServiceController sc = new ServiceController(ServiceName))
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    // Stop only sends the request and returns without waiting for the Stopped
                    // state.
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
                tInstaller.Uninstall(null);
            }
        }

        /// <summary>
        /// 检查WinService服务是否存在
        /// </summary>
        /// <returns></returns>
        public bool IsServiceExisted()
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                // Names are compared case-insensitively, so a service differing only in case
                // counts as existing.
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
                using (ServiceController sc = new ServiceController(ServiceName))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            return false;
        }
    }
}
