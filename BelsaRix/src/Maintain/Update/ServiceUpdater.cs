/*
 * Replaces the files of an installed service from an update zip. Update uninstalls the service,
 * retrying up to five times. Only once the service no longer exists does it extract the zip under
 * ServicePatch and copy the files into the service's folder. If the service existed beforehand, it
 * is then installed and started again, also with up to five attempts. The constructor places
 * ServicePatch beside the service's folder for callers to drop zips into.
 */
using BelsaRix.Modules.FileIO;
using BelsaRix.Service;
using System.Collections.Generic;
using System.IO;

namespace BelsaRix.Maintain.Update
{
    public class ServiceUpdater
    {
        private const string UPDATE_DIR = "ServicePatch";
        public string UpdatePatchDir { get; private set; }
        public string ErrorMessage { get; private set; }
        private ServiceBase _service = null;
        private string _updateFile = null;
        private string _untarDir = null;
        public ServiceUpdater(ServiceBase service)
        {
            _service = service;
            // For a ServiceFilePath of /a/svc/x.exe the parent folder is /a, so UpdatePatchDir
            // becomes /a/ServicePatch.
            DirectoryInfo dirInfo = Directory.GetParent(Path.GetDirectoryName(_service.ServiceFilePath));
            UpdatePatchDir = dirInfo.FullName + "/" + UPDATE_DIR;
            if (!Directory.Exists(UpdatePatchDir))
                Directory.CreateDirectory(UpdatePatchDir);
        }
        public bool Update(string updateFile)
        {
            _updateFile = updateFile;
            if (!File.Exists(_updateFile))
                return false;
            if (!File.Exists(_service.ServiceFilePath))
                return false;
            FileInfo FI = new FileInfo(updateFile);
            _untarDir = UpdatePatchDir + "/" + FI.Name.Substring(0, FI.Name.Length - FI.Extension.Length - 1);
            // Captured before uninstalling, so that only a service installed at the start is
            // reinstalled at the end.
            bool reInstall = _service.IsServiceExisted();
            //卸载服务，可能卸载不成功，重试几次
            bool unInstallResult = false;
            int tryNum = 0;
            do
            {
                _service.Uninstall();
                unInstallResult = !_service.IsServiceExisted();
                tryNum++;
            } while (!unInstallResult && tryNum < 5);
            // The service's existence is checked again here, so files are replaced only if the
            // last uninstall attempt actually left no service; otherwise files in use could not be
            // overwritten.
            if (!_service.IsServiceExisted())
            {
                //servive卸载完成之后，才能替换service文件
                if (Unzip())
                {
                    if (!Replace())
                    {
                        ErrorMessage = "";
                    }
                    else
                    {
                        if (reInstall)
                        {
                            //安装服务，并启动
                            bool installResult = false;
                            tryNum = 0;
                            do
                            {
                                _service.Install();
                                _service.StartService();
                                // Each attempt both installs and starts the service, but success
                                // is judged only by the service existing again.
                                installResult = _service.IsServiceExisted();
                                tryNum++;
                            } while (!installResult && tryNum < 5);
                        }
                        // Returns true once the files were replaced, whatever the reinstall loop
                        // achieved.
                        return true;
                    }
                }
                else
                    ErrorMessage = "";
            }
            else
                ErrorMessage = "";
            return false;
        }
        /// <summary>
        /// An earlier extraction into the same folder is cleared before unzipping.
        /// </summary>
        private bool Unzip()
        {
            if (Directory.Exists(_untarDir))
                Directory.Delete(_untarDir, true);
            ZipHelper zip = new ZipHelper();
            return zip.UnZip(_updateFile, _untarDir, null);
        }
        private FileInfo[] GetFile(DirectoryInfo folder)
        {
            return folder.GetFiles();
        }
        private DirectoryInfo[] GetSubDir(DirectoryInfo folder)
        {
            return folder.GetDirectories();
        }
        private void GetAllFile(List<FileInfo> fileList, DirectoryInfo curDir)
        {
            FileInfo[] files = GetFile(curDir);
            if (files != null && files.Length > 0)
                fileList.AddRange(files);
            DirectoryInfo[] subDirs = GetSubDir(curDir);
            if (subDirs != null && subDirs.Length > 0)
            {
                foreach (DirectoryInfo subDir in subDirs)
                {
                    GetAllFile(fileList, subDir);
                }
            }
        }
        /// <summary>
        /// Copies every extracted file, from any depth, directly into the folder of ServiceFilePath
        /// under its bare name. Copying continues past failures, and the result is false if any
        /// copy threw.
        /// </summary>
        private bool Replace()
        {
            string rootDir = Path.GetDirectoryName(_service.ServiceFilePath);
            DirectoryInfo untarDir = new DirectoryInfo(_untarDir);
            if (untarDir == null)
                return false;
            bool result = true;
            List<FileInfo> fileList = new List<FileInfo>();
            GetAllFile(fileList, untarDir);
            if (fileList.Count > 0)
            {
                foreach (FileInfo fi in fileList)
                {
                    try
                    {
                        string dest = rootDir + "/" + fi.Name;
                        fi.CopyTo(dest, true);
                    }
                    catch
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
    }
}
