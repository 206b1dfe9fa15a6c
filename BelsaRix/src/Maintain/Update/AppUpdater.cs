/*
 * Applies an update zip to an add-on app that lives under ExtKits/<appName> in the web app root.
 * The constructor makes sure the app's Patch folder exists and exposes it as AppPatchDir. Update
 * checks that the zip exists and refuses while the app's exe has a running process. It then
 * extracts the zip into a folder beside it named after the zip, and copies every extracted file
 * into the app folder. Update returns true only when every step succeeds.
 */
using BelsaRix.Modules.FileIO;
using BelsaRix.MountManagement;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;

namespace BelsaRix.Maintain.Update
{
    /// <summary>
    /// Updates an add-on app under ExtKits/appName from a zip, refusing while the app's exe runs.
    /// </summary>
    public class AppUpdater
    {
        private const string PATCH_DIR = "Patch";
        public string AppPatchDir { get; private set; }
        public string ErrorMessage { get; private set; }
        private string _appName = null;
        private string _updateFile = null;
        private string _untarDir = null;
        public AppUpdater(string appName)
        {
            _appName = appName;
            AppPatchDir = HttpRuntime.AppDomainAppPath.ToString() + "ExtKits/" + appName + "/" + PATCH_DIR;
            if (!Directory.Exists(AppPatchDir))
                Directory.CreateDirectory(AppPatchDir);
        }
        public bool Update(string updateFile)
        {
            if (!File.Exists(updateFile))
                return false;
            _updateFile = updateFile;
            // For /x/pkg.zip the extraction folder is /x/pkg.
            _untarDir = Path.GetDirectoryName(updateFile) + "/" + Path.GetFileNameWithoutExtension(updateFile);

            if (!AppRunning())
            {
                if (Unzip())
                {
                    if (!Replace())
                    {
                        ErrorMessage = "";
                    }
                    else
                        return true;
                }
                else
                    ErrorMessage = "";
            }
            else
                ErrorMessage = "";
            return false;
        }

        /// <summary>
        /// An earlier extraction into the same folder is deleted first, so files left from a
        /// previous zip are not picked up again by Replace.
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
        /// <summary>
        /// Depth-first: adds curDir's own files to the shared list, then recurses into each
        /// subfolder.
        /// </summary>
        private void GetAllFile(List<FileInfo> fileList, DirectoryInfo curDir)
        {
            FileInfo[] files = GetFile(curDir);
            if (files != null && files.Length > 0)
                fileList.AddRange(files);
            DirectoryInfo[] subDirs = GetSubDir(curDir);
            if (subDirs != null && subDirs.Count() > 0)
            {
                foreach (DirectoryInfo subDir in subDirs)
                {
                    GetAllFile(fileList, subDir);
                }
            }
        }
        /// <summary>
        /// Files from every depth land directly in the app folder under their bare names, so the
        /// zip's subfolder layout is not kept and same-named files overwrite in collection order. A
        /// failed copy does not stop the rest, and the result is false if any copy threw.
        /// </summary>
        private bool Replace()
        {
            string rootDir = HttpRuntime.AppDomainAppPath.ToString() + "ExtKits/" + _appName;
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

        private bool AppRunning()
        {
            // Found by its exe path (ExtKits/appName/appName.exe): under Mono every program runs
            // as a process named mono.
            return ExeLauncher.FindProcesses(HttpRuntime.AppDomainAppPath + "ExtKits/" + _appName + "/" + _appName + ".exe").Count > 0;
        }
    }
}
