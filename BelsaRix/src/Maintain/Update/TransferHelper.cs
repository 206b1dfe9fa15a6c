/*
 * Packs, splits, reassembles and installs the application's data items, the root-level files and
 * folders named in TransferDatas. TransferPrepare stops components, services, monitors and
 * MongoDB, and SystemRecover starts them again. CompressServerData zips the items, and SplitFile
 * cuts a large zip into parts that each carry an index header. MergeFile rebuilds the zip from
 * parts in a Patch subfolder, and UpgradeSystem copies items from an upgrade folder into the root,
 * after backing up current data for a Patch. DoHttpRequest sends POSTs that share one cookie
 * container, and GetPathUnder confines caller-given folder names.
 */
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Network;
using BelsaRix.MountManagement;
using BelsaRix.Service;
using ProcessStatus = BelsaRix.Service.ProcessStatus;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Utils;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace BelsaRix.Maintain.Update
{
    public class TransferHelper
    {
        /// <summary>
        /// Every part file from SplitFile starts with this many bytes holding "index_total" in
        /// UTF-8, padded with zeros. SortSubFiles reads exactly this many, and MergeFile skips
        /// them.
        /// </summary>
        private const int HEADER_SIZE = 8;
        private const int BUFFER_SIZE = 4096;
        // 500MB(524288000字节)
        private const int MAX_CHUNK_SIZE = 524288000;
        /// <summary>
        /// Part names take the form &lt;original name&gt;_part_&lt;index&gt;_&lt;total&gt;, for
        /// example a.zip_part_2_3.
        /// </summary>
        private const string FILE_SPLIT_TOKEN = "_part_";
        //复制文件失败，尝试次数
        private const int MAX_TRY_COUNT = 5;
        /// <summary>
        /// 请求cookie 
        /// </summary>
        public CookieContainer CookieContainer { get; private set; }
        /// <summary>
        /// Names relative to the web app root; each may be a single file or a folder, and MoveDatas
        /// and CompressServerData handle both kinds.
        /// </summary>
        public string[] TransferDatas = new string[] { "SystemConfig.xml", "SylaraManagerToken", "UrlRedirectConfig.xml",
            "App_Data", "ExtKits", "RENVIRA_FILES" };
        private string _rootPath = null;
        private Database.Setup.MongodbSetup _mongoDbSetup = null;
        private ComponentManager _componentMgr = null;
        private List<ServiceBase> _serviceBaseList = null;
        private List<ComponentInfo> _componentList = null;
        private List<StatusMonitor> _monitorList = null;
        public TransferHelper()
        {
            _rootPath = HttpRuntime.AppDomainAppPath.ToString();
            _mongoDbSetup = new Database.Setup.MongodbSetup();
            _componentMgr = new ComponentManager();
            // Also the key of this instance's entry in ProcessStatusManager, where MoveDatas
            // writes copy failures.
            SrcSrvMark = "TransferFrom-" + NetworkUtil.GetServerIp() + "-" + TimeUtil.CurrentTimeStamp;
            CookieContainer = new CookieContainer();
        }
        /// <summary>
        /// 发送方服务器标识
        /// </summary>
        public string SrcSrvMark { get; private set; }
        /// <summary>
        /// Reloads the component, monitor and service lists on every call, so TransferPrepare and
        /// SystemRecover act on the current set.
        /// </summary>
        private void Obtain()
        {
            _componentList = _componentMgr.GetComponentList();
            SystemMonitor sysMonitor = new SystemMonitor();
            // GetStatusMonitors holds null for a monitor that could not start (UdpServer without
            // its port), as GetSystemStatus allows for; those are left out.
            _monitorList = sysMonitor.GetStatusMonitors().Where(m => m != null).ToList();
            _serviceBaseList = sysMonitor.GetServices();
        }
        /// <summary>
        /// 发送http请求
        /// </summary>
        public HttpWebResponse DoHttpRequest(string url, byte[] data, string boundary = null)
        {
            // Returns null for a blank URL and for any exception, including a non-success HTTP
            // status, which GetResponse raises as a WebException.
            if (url == null || url.Trim().Length == 0)
                return null;
            if (CookieContainer == null)
                CookieContainer = new CookieContainer();
            try
            {
                Uri uri = new Uri(url);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.KeepAlive = true;
                // Sharing one container means cookies set by earlier responses are sent with later
                // requests through this instance.
                request.CookieContainer = CookieContainer;
                request.ContentType = "application/x-www-form-urlencoded";
                if (boundary != null && boundary.Trim().Length > 0)
                {
                    request.ContentType = "multipart/form-data; boundary=" + boundary;
                    // Unbuffered writing requires ContentLength to be set before the body is
                    // written, which both branches below do.
                    request.AllowWriteStreamBuffering = false;
                }

                if (data != null && data.Length > 0)
                {
                    request.ContentLength = data.Length;
                    using (Stream reqStream = request.GetRequestStream())
                    {
                        reqStream.Write(data, 0, data.Length);
                    }
                }
                else
                    request.ContentLength = 0;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                // The response's cookie collection is replaced with all cookies the container now
                // holds for this URI.
                response.Cookies = request.CookieContainer.GetCookies(request.RequestUri);
                return response;
            }
            catch { }
            return null;
        }
        /// <summary>
        /// 系统数据备份
        /// </summary>
        private void SystemBackup(string backupDir)
        {
            backupDir = backupDir ?? "";
            // A null name resolves to the Backup folder itself, while a name leading outside
            // Backup, such as ../x, gives null and nothing is backed up.
            backupDir = GetPathUnder(Path.Combine(_rootPath, "Backup"), backupDir);
            if (backupDir == null)
                return;
            // Any earlier backup under the same name is removed, so the folder holds only this
            // run's data.
            if (Directory.Exists(backupDir))
                Directory.Delete(backupDir, true);
            Directory.CreateDirectory(backupDir);
            // Single files are moved out of the root here, leaving their place for the copy that
            // UpgradeSystem makes next; folders are copied and stay in the root.
            MoveDatas(_rootPath, backupDir);
        }
        /// <param name="upgradeDir">升级包的路径，形如：202003130915-6.2.0.31.10008.186.1</param>
        public void UpgradeSystem(string upgradeDir, UpgradeType type)
        {
            upgradeDir = upgradeDir ?? "";
            // The package folder is resolved under a root folder named after the upgrade type, for
            // example <root>/Patch/<upgradeDir>. A name leading outside it returns before anything
            // is touched.
            string targetDir = GetPathUnder(Path.Combine(_rootPath, type.ToString()), upgradeDir);
            if (targetDir == null)
                return;
            // For a Patch, current data goes to Backup/<upgradeDir>, using the same relative name,
            // before being overwritten.
            if (type == UpgradeType.Patch)
                SystemBackup(upgradeDir);
            upgradeDir = targetDir;
            if (!Directory.Exists(upgradeDir))
                return;
            MoveDatas(upgradeDir, _rootPath);
        }

        /// <summary>
        /// 取得位于基准目录之下的完整路径，不在其下时返回null
        /// </summary>
        private static string GetPathUnder(string baseDir, string subPath)
        {
            char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(separators);
            // Path.Combine returns subPath unchanged when it is absolute, and GetFullPath
            // collapses ".." segments, so the check below sees the real target either way.
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, subPath)).TrimEnd(separators);
            // Requiring a separator after the base keeps a sibling such as /r/PatchOld from
            // passing as inside /r/Patch. For example, base /r/Patch with "v1" gives /r/Patch/v1,
            // while "../x" gives /r/x and so null. The comparison ignores case.
            if (fullPath.Equals(fullBase, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return fullPath;
            return null;
        }

        /// <summary>
        /// Single files are moved, replacing the destination's, directories are copied and left in
        /// the source; per-file copy failures are collected and reported as JSON in the process
        /// status message.
        /// </summary>
        private void MoveDatas(string srcDir, string destDir)
        {
            if (!Directory.Exists(srcDir))
                return;
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);
            // Created only on the first failure, so a run without failures leaves the status
            // message untouched.
            List<ErrorFileRecord> fileRecord = null;
            foreach (string itemPath in TransferDatas)
            {
                string tempSourcePath = Path.Combine(srcDir, itemPath);
                if (File.Exists(tempSourcePath))
                {
                    // A recovery from a backup finds the current file in place (File.Move would throw).
                    File.Delete(Path.Combine(destDir, itemPath));
                    File.Move(tempSourcePath, Path.Combine(destDir, itemPath));
                }
                // Only folder items can record failures here; a File.Move that throws above leaves
                // the method.
                if (Directory.Exists(tempSourcePath))
                {
                    List<string> errorFiles = new List<string>();
                    // errorFiles receives the bare file names of copies that still failed after
                    // retries, from this folder or any of its subfolders.
                    CopyDirectory(tempSourcePath, Path.Combine(destDir, itemPath), errorFiles);
                    if (errorFiles != null && errorFiles.Count > 0)
                    {
                        if (fileRecord == null)
                            fileRecord = new List<ErrorFileRecord>();
                        foreach (string file in errorFiles)
                        {
                            ErrorFileRecord record = new ErrorFileRecord();
                            record.SrcDir = tempSourcePath;
                            record.DestDir = Path.Combine(destDir, itemPath);
                            record.FileName = file;
                            fileRecord.Add(record);
                        }
                    }
                }
            }
            if(fileRecord != null && fileRecord.Count>0)
            {
                // The serialized failure list replaces the message of the status entry keyed by
                // SrcSrvMark, and only if that entry exists.
                ProcessStatus processStatus = ProcessStatusManager.GetInstance().GetStatusByKey(SrcSrvMark);
                if (processStatus != null)
                {
                    processStatus.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(fileRecord);
                    ProcessStatusManager.GetInstance().UpdateStatus(SrcSrvMark, processStatus);
                }
            }
        }

        /// <summary>
        /// Recursive overwriting copy: a folder's files are copied and its subfolders descended,
        /// then its failed files are retried. A blank or missing source returns without copying
        /// anything.
        /// </summary>
        private void CopyDirectory(string srcDir, string destDir, List<string> errorFiles)
        {
            if (srcDir == null || srcDir.Trim().Length == 0
              || destDir == null || destDir.Trim().Length == 0)
                return;
            if (!Directory.Exists(srcDir))
                return;
            if (!Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);
            DirectoryInfo dir = new DirectoryInfo(srcDir);
            FileSystemInfo[] files = dir.GetFileSystemInfos();
            if (files != null && files.Length > 0)
            {
                List<string> copyErrFiles = null;
                foreach (FileSystemInfo file in files)
                {
                    if (file is FileInfo && File.Exists(file.FullName))
                    {
                        try
                        {
                            File.Copy(Path.Combine(srcDir, file.Name), Path.Combine(destDir, file.Name), true);
                        }
                        catch
                        {
                            if (copyErrFiles == null)
                                copyErrFiles = new List<string>();
                            copyErrFiles.Add(file.Name);
                        }
                    }
                    else if (file is DirectoryInfo)
                    {
                        CopyDirectory(Path.Combine(srcDir, file.Name), Path.Combine(destDir, file.Name), errorFiles);
                    }
                }
                // Retries for a folder run after its subfolders have been copied, giving each
                // failed file up to MAX_TRY_COUNT further attempts.
                if (copyErrFiles != null && copyErrFiles.Count > 0)
                {
                    List<string> failedFiles = RetryCopyFiles(srcDir, destDir, copyErrFiles);
                    if (errorFiles != null)
                        errorFiles.AddRange(failedFiles);
                }
            }
        }
        /// <summary>
        /// Iterates over a snapshot, because each success removes the name from retryFiles itself.
        /// The same list is returned, holding only the names that failed every attempt. For
        /// example, a file that fails three times and then copies is removed on its fourth attempt.
        /// </summary>
        private List<string> RetryCopyFiles(string srcDir, string destDir, List<string> retryFiles)
        {
            string destFile = null;
            string srcFile = null;
            foreach (string file in retryFiles.ToList())
            {
                int tryNum = 0;
                bool retry = false;
                srcFile = Path.Combine(srcDir, file);
                destFile = Path.Combine(destDir, file);
                while (!retry && tryNum < MAX_TRY_COUNT)
                {
                    try
                    {
                        File.Copy(srcFile, destFile, true);
                        retryFiles.Remove(file);
                        retry = true;
                    }
                    catch
                    {
                        tryNum++;
                    }
                }
            }
            return retryFiles;
        }
        /// <summary>
        /// 传输系统准备工作
        /// </summary>
        public void TransferPrepare()
        {
            // Shutdown order: components are disabled, services uninstalled, monitors
            // force-stopped, and MongoDB stopped last.
            Obtain();
            if (_componentList != null && _componentList.Count > 0)
            {
                foreach (ComponentInfo componentInfo in _componentList)
                {
                    _componentMgr.DisableComponent(componentInfo.Identify);
                }
            }
            if (_serviceBaseList != null && _serviceBaseList.Count > 0)
            {
                foreach (ServiceBase serviceItem in _serviceBaseList)
                {
                    serviceItem.Uninstall();
                }
            }
            if (_monitorList != null && _monitorList.Count > 0)
            {
                foreach (StatusMonitor monitor in _monitorList)
                {
                    monitor.ForceStop();
                }
            }
            _mongoDbSetup.StopService();
        }
        /// <summary>
        /// 恢复系统
        /// </summary>
        public void SystemRecover()
        {
            // MongoDB is started first; services are then installed and started, components
            // enabled, and monitors force-started.
            Obtain();
            _mongoDbSetup.StartService();
            if (_serviceBaseList != null && _serviceBaseList.Count > 0)
            {
                foreach (ServiceBase serviceItem in _serviceBaseList)
                {
                    serviceItem.Install();
                    serviceItem.StartService();
                }
            }
            if (_componentList != null && _componentList.Count > 0)
            {
                foreach (ComponentInfo componentInfo in _componentList)
                {
                    _componentMgr.EnableComponent(componentInfo.Identify);
                }
            }
            if (_monitorList != null && _monitorList.Count > 0)
            {
                foreach (StatusMonitor monitor in _monitorList)
                {
                    monitor.ForceStart();
                }
            }
        }
        /// <summary>
        /// 压缩服务端数据
        /// </summary>
        public void CompressServerData(string destPath)
        {
            if (destPath == null || destPath.Trim().Length == 0)
                return;
            using (ZipOutputStream outFile = new ZipOutputStream(File.Create(destPath)))
            {
                ZipHelper zipHelper = new ZipHelper();
                // SharpZipLib levels run from 0 (store) to 9 (smallest).
                outFile.SetLevel(3);
                // Closing the zip stream then also closes the file stream created for destPath.
                outFile.IsStreamOwner = true;
                string zipFile = null;
                foreach (string file in TransferDatas)
                {
                    zipFile = Path.Combine(_rootPath, file);
                    // Each listed item present in the root is added through ZipHelper, a folder
                    // with its own name as prefix; absent items are skipped.
                    if (File.Exists(zipFile))
                    {
                        FileInfo fileInfo = new FileInfo(zipFile);
                        zipHelper.CompressFile(outFile, fileInfo, null);
                    }
                    else if (Directory.Exists(zipFile))
                    {
                        DirectoryInfo dir = new DirectoryInfo(zipFile);
                        zipHelper.CompressFolder(outFile, dir, dir.Name);
                    }
                }
                outFile.Finish();
                outFile.Close();
            }
        }
        /// <summary>
        /// 分割文件
        /// </summary>
        /// <param name="filePath">主文件</param>
        public List<string> SplitFile(string filePath)
        {
            if (!File.Exists(filePath))
                return null;
            using (FileStream inFile = File.OpenRead(filePath))
            {
                int splitNum = 0;
                // A file under MAX_CHUNK_SIZE, or exactly that size, yields one part, and its own
                // path is returned with no header added. For example, 1,200,000,000 bytes /
                // 524,288,000 ≈ 2.29, which rounds up to 3 parts.
                if (inFile.Length < MAX_CHUNK_SIZE)
                    splitNum = 1;
                else
                    splitNum = (int)Math.Ceiling((double)(inFile.Length / (float)MAX_CHUNK_SIZE));
                if (splitNum == 1)
                    return new List<string>() { filePath };
                List<string> list = new List<string>();
                string dir = Path.GetDirectoryName(filePath);
                int index = 0;
                byte[] data = new byte[BUFFER_SIZE];
                // Each pass writes one part until the source is fully read. In the example, the
                // third part gets the remaining 151,424,000 bytes.
                while (inFile.Position < inFile.Length)
                {
                    string name = Path.GetFileName(filePath);
                    //拼成子文件的名 
                    string file = string.Format("{0}{1}{2}_{3}", name, FILE_SPLIT_TOKEN, index + 1, splitNum);
                    using (FileStream outFile = File.Create(Path.Combine(dir, file)))
                    {
                        //拼一个头到子文件里面，头的内容是“序号_子文件总数”
                        byte[] head = new byte[HEADER_SIZE];
                        byte[] splitInfo = System.Text.Encoding.UTF8.GetBytes((index + 1) + "_" + splitNum);
                        // "1_3" takes 3 bytes, leaving five zero bytes of padding in the 8-byte
                        // header.
                        Buffer.BlockCopy(splitInfo, 0, head, 0, splitInfo.Length);
                        outFile.Write(head, 0, HEADER_SIZE);
                        //把数据写入子文件里面
                        int length = 0;
                        int chunkSize = MAX_CHUNK_SIZE;
                        // Reads never exceed the bytes still allowed for this part, so no part
                        // holds more than MAX_CHUNK_SIZE data bytes. 524,288,000 is an exact
                        // multiple of 4096, so full reads end exactly at the limit.
                        while (chunkSize > 0 && (length = inFile.Read(data, 0, Math.Min(chunkSize, BUFFER_SIZE))) > 0)
                        {
                            outFile.Write(data, 0, length);
                            chunkSize -= length;
                        }
                    }
                    list.Add(Path.Combine(dir, file));
                    index++;
                }
                return list;
            }
        }
        /// <summary>
        /// 合并文件
        ///Patch/6.2.0.31.10008.186.1/SystemTransfer-2020年3月13日1.zip_part_1_3
        /// param name="dirName">传输方提供的合并文件目录</param>
        /// </summary>
        public bool MergeFile(string dirName, out string mergedFilePath)
        {
            mergedFilePath = null;
            // dirName is confined to <root>/Patch; a name leading outside it returns false.
            string rootDir = GetPathUnder(Path.Combine(_rootPath, "Patch"), dirName);
            if (rootDir == null)
                return false;
            if (!Directory.Exists(rootDir))
                return false;
            string[] files = Directory.GetFiles(rootDir);
            if (files == null || files.Length == 0)
                return false;
            else if (files.Length == 1)
            {
                // A lone file is taken to be an unsplit package and returned untouched,
                // header-free as SplitFile leaves it.
                mergedFilePath = files[0];
                return true;
            }

            // Gives null when any header lacks two tokens or its total differs from the number of
            // files in the folder, so the folder must hold only the parts.
            List<string> subs = SortSubFiles(files);
            if (subs == null || subs.Count == 0)
                return false;
            // The merged zip is written into the same folder under a timestamped name.
            mergedFilePath = Path.Combine(rootDir, "SystemTransfer-" + TimeUtil.CurrentTimeStamp + ".zip");
            using (FileStream outFile = File.Create(mergedFilePath))
            {
                byte[] data = new byte[BUFFER_SIZE];
                foreach (string item in subs)
                {
                    using (FileStream inFile = File.OpenRead(item))
                    {
                        // Skips the header, so only data bytes are appended, in the order given by
                        // the headers.
                        inFile.Seek(HEADER_SIZE, SeekOrigin.Begin);
                        int readLength = 0;
                        while ((readLength = inFile.Read(data, 0, BUFFER_SIZE)) > 0)
                            outFile.Write(data, 0, readLength);
                    }
                    // Each part is deleted once its data is copied, so an exception partway leaves
                    // earlier parts deleted and later ones still in place.
                    File.Delete(item);
                }
                return true;
            }
        }
        /// <summary>
        /// 子文件进行排序
        /// 子文件名：
        ///Patch/6.2.0.31.10008.186.1/SystemTransfer-2020年3月13日1.zip_part_1_3
        /// </summary>
        private List<string> SortSubFiles(string[] subFiles)
        {
            if (subFiles == null || subFiles.Length == 0)
                return null;
            // Pre-sized with nulls, so each file can be placed directly at the slot its header
            // names.
            List<string> sortInfo = new List<string>(new string[subFiles.Length]);
            byte[] head = new byte[HEADER_SIZE];
            foreach (string file in subFiles)
            {
                using (FileStream inFile = File.OpenRead(file))
                {
                    inFile.Read(head, 0, HEADER_SIZE);
                    string splitInfo = System.Text.Encoding.UTF8.GetString(head);
                    // The zero padding remains in the second token; int.Parse ignores trailing
                    // zero characters.
                    string[] tokens = splitInfo.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                    if (!(tokens != null && tokens.Length == 2) || int.Parse(tokens[1]) != subFiles.Length)
                        return null;
                    // A header of "2_3" puts the file in slot 1; int.Parse throws on a non-numeric
                    // index.
                    sortInfo[int.Parse(tokens[0]) - 1] = file;
                }
            }
            return sortInfo;
        }
    }
}
