/*
 * Installs and runs a local MongoDB server as a Windows service under the application's App_Data
 * folder. When the mongodb folder is missing, Setup extracts the bundled mongodb.zip, creates the
 * log and data folders, and registers the service by running mongod.exe with --install on a free
 * port. When the folder already exists, Setup only checks that the service is registered and reads
 * its port back. The chosen port lives in a static field shared by all instances, and
 * ConnectionUrl reads it, so Setup should run before the URL is used. Most failures are caught
 * silently and leave the current values in place.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using System.Linq;

namespace Database.Setup
{
    public class MongodbSetup
    {
        /// <summary>
        /// Upper bound on Start or Stop attempts in StartService and StopService.
        /// </summary>
        private const int MAX_TRY = 3;
        private const string SERVICE_NAME = "RENVIRA-MONGODB-Service";
        private const string SERVICE_DISP_NAME = "RENVIRA-MONGODB";
        private const string LOG_FILE = "mongodb.log";
        private const string LOG_PATH = "dbConf/";
        private const string DB_PATH = "data/";
        private const string MONGODB_PATH = "mongodb/";
        private const string MONGODB_FILE = "mongodb.zip";
        private const string SERVER_IP = "127.0.0.1";
        private const string MONGODB_BIN = "bin/";
        private const string MONGOD_EXE = "mongod.exe";

        private string _rootPath = null;
        /// <summary>
        /// Static, so every instance reports the same port. It starts at MongoDB's default 27017
        /// and is changed only by GetAvailablePort or LoadServicePort.
        /// </summary>
        private static int _port = 27017;

        public MongodbSetup()
        {
            string path = null;
            // Prefers the ASP.NET application path. If reading it throws, it falls back to the
            // AppDomain base directory. If both fail, App_Data is taken relative to the current
            // directory.
            try
            {
                path = System.Web.HttpRuntime.AppDomainAppPath.ToString();
            }
            catch
            {
                try
                {
                    path = AppDomain.CurrentDomain.BaseDirectory;
                }
                catch { }
            }

            // The trailing slash matters, because later paths are built by plain concatenation,
            // such as _rootPath + "data/".
            _rootPath = Path.Combine(path ?? "", "App_Data/");
        }

        public void Setup()
        {
            // The presence of the mongodb folder is the only test for an installed server.
            if (!this.DbExist())
            {
                this.UntarMongodb();
                // A failed extraction leaves no mongodb folder, because UntarMongodb deletes
                // partial output. Setup stops here, and the next call tries the archive again.
                if (!this.DbExist())
                {
                    return;
                }
                // The log and data folders must exist before mongod is registered, because its
                // arguments point at them.
                this.CreateWorkDirectory(_rootPath + LOG_PATH);
                this.CreateWorkDirectory(_rootPath + DB_PATH);
                this.SetupDbService();
            }
            else
            {
                // ServiceInRunning also starts a stopped service and loads its port, so the
                // service is installed again only when none with this name is registered.
                if (!this.ServiceInRunning())
                {
                    this.SetupDbService();
                }
            }
        }

        public string ConnectionUrl
        {
            get
            {
                return "mongodb://" + SERVER_IP + ":" + _port.ToString();
            }
        }

        #region service control

        public void StartService()
        {
            try
            {
                int tryCounts = 0;
                ServiceController service = new ServiceController(SERVICE_NAME);
                // Makes at most MAX_TRY attempts. Refresh is needed because ServiceController
                // caches Status. Any exception, such as the service not existing, ends the
                // attempts silently.
                while (service != null && service.Status != ServiceControllerStatus.Running && tryCounts < MAX_TRY)
                {
                    tryCounts++;
                    service.Start();
                    service.Refresh();
                    Thread.Sleep(100);
                }
            }
            catch { }
        }

        public void StopService()
        {
            try
            {
                int tryCounts = 0;
                ServiceController service = new ServiceController(SERVICE_NAME);
                // Mirrors StartService, looping until the status is Stopped or three attempts have
                // been made.
                while (service != null && service.Status != ServiceControllerStatus.Stopped && tryCounts < MAX_TRY)
                {
                    tryCounts++;
                    service.Stop();
                    service.Refresh();
                    Thread.Sleep(100);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true whenever the service is registered, not only when it is running. As side
        /// effects, it loads the installed port into _port and asks a stopped service to start,
        /// without waiting for it to do so.
        /// </summary>
        public bool ServiceInRunning()
        {
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                ServiceController service = services.FirstOrDefault((ServiceController s) => { return (s.ServiceName == SERVICE_NAME); });
                if (service != null)
                {
                    this.LoadServicePort();
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                    }
                    return true;
                }
            }
            // No service control manager on this platform: the file-backed stand-in
            // (stubs/MongoDB.Driver) is the server, and it is always running.
            catch (NotImplementedException) { return true; }
            catch { }

            return false;
        }

        #endregion


        #region private

        private void SetupDbService()
        {
            int cacheSize = GetCacheSize();
            // A cache size of 0 leaves the option out, so mongod uses its own default.
            string cacheCmd = (cacheSize > 0) ? "--wiredTigerCacheSizeGB " + cacheSize : "";

            // The log and data paths here match LOG_PATH + LOG_FILE and DB_PATH. GetAvailablePort
            // both supplies the port and stores it in _port for ConnectionUrl.
            string arguments = " --bind_ip \"" + SERVER_IP
                                       + "\" --logpath \"" + this._rootPath + "dbConf/mongodb.log\" --logappend --dbpath \"" + this._rootPath + "data/\" --port " + this.GetAvailablePort()
                                       + " " + cacheCmd + " --serviceName \"" + SERVICE_NAME + "\" --serviceDisplayName \"" + SERVICE_DISP_NAME + "\" --install";

            try
            {
                ProcessStartInfo info = new ProcessStartInfo();

                // The RunAs verb asks Windows for elevation, which registering a service requires,
                // and the verb only takes effect with UseShellExecute set to true.
                info.UseShellExecute = true;
                info.WorkingDirectory = _rootPath + MONGODB_PATH + MONGODB_BIN;
                info.FileName = _rootPath + MONGODB_PATH + MONGODB_BIN + MONGOD_EXE;
                info.Verb = "RunAs";
                info.Arguments = arguments;

                // The installer process is not awaited, and the new service is not started here.
                // StartService or a later ServiceInRunning call starts it.
                Process.Start(info);
            }
            catch { }
        }

        /// <summary>
        /// size:GB
        /// </summary>
        /// <returns></returns>
        private int GetCacheSize()
        {
            float totalSize = this.GetTotalMemSize();
            if (totalSize > 0)
            {
                // Takes half of physical memory times 0.6, truncated to whole GB. With 16 GB
                // (17179869184 bytes) that is about 4.8 GB, so 4 is returned. With 2 GB the result
                // is about 0.6 GB, which truncates to 0, so no cache option is passed.
                double cacheSize = totalSize * 0.5 * 0.6;
                double cacheSizeGB = cacheSize / 1024 / 1024 / 1024;
                if (cacheSize >= 1)
                    return (int)cacheSizeGB;
            }
            return 0;
        }

        private float GetTotalMemSize()
        {
            // Sums TotalPhysicalMemory, in bytes, over the Win32_ComputerSystem instances reported
            // by WMI. On any exception it returns 0 or whatever partial sum was reached.
            float size = 0;
            try
            {
                ManagementClass cimobject = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection instances = cimobject.GetInstances();
                if (instances != null && instances.Count > 0)
                {
                    foreach (ManagementObject moItem in instances)
                    {
                        foreach (PropertyData item in moItem.Properties)
                        {
                            if (item.Name == "TotalPhysicalMemory")
                                size += float.Parse(item.Value.ToString());
                        }
                    }
                }
            }
            catch { }
            return size;
        }

        /// <summary>
        /// Port 27017 - 65534, then from 10000
        /// </summary>
        /// <returns></returns>
        private int GetAvailablePort()
        {
            // Moves upward from the current _port until it finds a free port. The result stays in
            // the static field, so a later call starts from there.
            while (this.PortInUse(_port))
            {
                _port++;
                if (_port >= 65535)
                {
                    _port = 10000;
                }
            }
            return _port;
        }

        private bool PortInUse(int port)
        {
            // A port counts as in use if it is the local port of any active TCP connection, any
            // TCP listener or any UDP listener, on any address.
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipProperties.GetActiveTcpConnections();
            IPEndPoint[] tcpListener = ipProperties.GetActiveTcpListeners();
            IPEndPoint[] udpListener = ipProperties.GetActiveUdpListeners();

            foreach (TcpConnectionInformation tcpi in tcpConnInfoArray)
                if (tcpi.LocalEndPoint.Port == port)
                    return true;

            foreach (IPEndPoint endPoint in tcpListener)
                if (endPoint.Port == port)
                    return true;

            foreach (IPEndPoint endPoint in udpListener)
                if (endPoint.Port == port)
                    return true;

            return false;
        }

        private void CreateWorkDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private void UntarMongodb()
        {
            // The archive is extracted into App_Data itself, so it must hold the mongodb/ folder
            // at its top level for DbExist to succeed afterwards.
            string destZipedFile = this._rootPath + MONGODB_FILE;
            if (File.Exists(destZipedFile))
            {
                ZipHelper zipHp = new ZipHelper();
                // On a failed extraction, the partly written mongodb folder is removed so DbExist
                // stays false. A missing zip does nothing.
                if (!zipHp.UnZip(destZipedFile, Path.GetDirectoryName(destZipedFile), null))
                {
                    try
                    {
                        string mongodbPath = this._rootPath + MONGODB_PATH;
                        if (Directory.Exists(mongodbPath))
                        {
                            Directory.Delete(mongodbPath, true);
                        }
                    }
                    catch { }
                }
            }
        }

        private void LoadServicePort()
        {
            try
            {
                // Reads the installed service's command line from WMI, using a WQL query built
                // from the constant SERVICE_NAME.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT PathName FROM Win32_Service WHERE Name = '" + SERVICE_NAME + "'"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string pathName = mo["PathName"] as string;
                        if (string.IsNullOrEmpty(pathName))
                            continue;
                        int idx = pathName.IndexOf("--port ");
                        if (idx < 0)
                            continue;
                        // 7 is the length of "--port ". From "...mongod.exe --port 27018
                        // --serviceName ..." the digits taken are 27018.
                        string digits = new string(pathName.Substring(idx + 7).TrimStart().TakeWhile(char.IsDigit).ToArray());
                        int port;
                        if (int.TryParse(digits, out port))
                        {
                            // The first parseable port wins and replaces the static port used by
                            // ConnectionUrl. Without a match, _port keeps its value.
                            _port = port;
                            return;
                        }
                    }
                }
            }
            catch { }
        }

        private bool DbExist()
        {
            string mongodbPath = this._rootPath + MONGODB_PATH;
            if (Directory.Exists(mongodbPath))
            {
                return true;
            }
            return false;
        }

        #endregion
    }

    class ZipHelper
    {
        /// <summary>
        /// Extracts every entry into zipedFolder. Returns false if the zip is missing or any step
        /// throws, and leaves files already written in place.
        /// </summary>
        public bool UnZip(string zipFile, string zipedFolder, string password)
        {
            bool result = true;
            FileStream fs = null;
            ZipInputStream zipStream = null;
            ZipEntry ent = null;

            if (!File.Exists(zipFile))
            {
                return false;
            }

            if (!Directory.Exists(zipedFolder))
            {
                Directory.CreateDirectory(zipedFolder);
            }

            try
            {
                zipStream = new ZipInputStream(File.OpenRead(zipFile));

                if (!string.IsNullOrEmpty(password))
                {
                    zipStream.Password = password;
                }

                while ((ent = zipStream.GetNextEntry()) != null)
                {
                    if (!string.IsNullOrEmpty(ent.Name))
                    {
                        string fileName = Path.Combine(zipedFolder, ent.Name);
                        // Entry names use '/'. After conversion to backslashes, a trailing
                        // backslash marks a directory entry.
                        fileName = fileName.Replace('/', '\\');

                        if (fileName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(fileName);
                        }
                        else
                        {
                            // File.Create does not create parent folders. A file entry whose
                            // folder has no earlier directory entry therefore throws, and the
                            // whole extraction reports false.
                            fs = File.Create(fileName);

                            int size = 2048;
                            byte[] data = new byte[size];
                            while (true)
                            {
                                // ZipInputStream.Read returns 0 at the end of the current entry,
                                // not at the end of the archive, so each entry is copied in
                                // 2048-byte chunks until that point.
                                size = zipStream.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    fs.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            fs.Close();
                            // Cleared so the finally block closes the stream again only when a
                            // copy was interrupted.
                            fs = null;
                        }
                    }
                }
            }
            catch
            {
                result = false;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
                if (zipStream != null)
                {
                    zipStream.Close();
                    zipStream.Dispose();
                }
                if (ent != null)
                {
                    ent = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
            return result;
        }
    }
}
