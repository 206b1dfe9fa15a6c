/*
 * Performs one update of an IIS site: it checks its inputs, stops the site, unpacks the update
 * archive next to itself, copies the patch files over the target directory and starts the site
 * again. The steps run in that order and each depends on the one before. A failed stop or unzip
 * ends the run, and the site is restarted only when every file copy succeeded. Unzip sets
 * _untarDir and Replace reads it, so Replace must not run first. Progress goes to the UpdateLog
 * file via Logger.Trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;

using RenviraUpdater.Logger;
using RenviraUpdater.Utils;

namespace RenviraUpdater.Update
{
    public class Updater
    {
        /// <summary>
        /// A directory with this name marks the patch root; its parent is the folder that gets
        /// copied.
        /// </summary>
        private const string RELEASE_NOTE_DIR = "ReleaseNotes";
        /// <summary>
        /// Subdirectories with this name are skipped at any depth while files are collected.
        /// </summary>
        private const string EXTKITS = "ExtKits";

        private string _targetDir = null;
        private string _updateFile = null;
        private string _updateSite = null;
        private string _untarDir = null;
        private IISOperator _iisOp = null;

        public Updater(string targetDir, string updateFile, string site)
        {
            _targetDir = targetDir;
            _updateFile = updateFile;
            _updateSite = site;
        }

        /// <summary>
        /// 触发热更新
        /// </summary>
        public void update()
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start update");

            // A missing site name returns without a log line, unlike the two checks below.
            if (_updateSite == null || _updateSite.Trim() == "")
                return;

            if (_updateFile == null || _updateFile.Trim() == "" || !File.Exists(_updateFile))
            {
                Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]update file not exist");
                return;
            }

            if (_targetDir == null || _targetDir.Trim() == "" || !Directory.Exists(_targetDir))
            {
                Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]target directory not exist");
                return;
            }

            // The IIS wrapper is created only after the inputs pass, because StopSite and the
            // final start need it.
            _iisOp = new IISOperator();

            if (StopSite())
            {
                if (!Unzip())
                {
                    return;
                }

                // When Replace returns false, the site is not started again and stays stopped.
                if (Replace())
                {
                    _iisOp.StartWebSite(_updateSite);
                }
            }
        }

        /// <summary>
        /// 停止IIS站点
        /// </summary>
        /// <returns>true/false</returns>
        private bool StopSite()
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start shutdown web site");

            int count = 0;
            Boolean flag = true;

            // Makes up to five stop attempts with no pause between them; flag means the stop is
            // still failing. Example: two failures and then a success give count 3 and return
            // true.
            do
            {
                flag = !_iisOp.StopWebSite(_updateSite);
                count++;

                Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]shutdown web site, try count=" + count + "||result=" + (!flag).ToString());
            }
            while (flag && count < 5);

            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]finally shutdown web site result=" + (!flag).ToString());
            return !flag;
        }

        /// <summary>
        /// 解压更新包
        /// </summary>
        /// <returns>true/false</returns>
        private Boolean Unzip()
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start untar update file");

            FileInfo fileInfo = new FileInfo(_updateFile);
            _untarDir = fileInfo.Extension == "" ? _updateFile + "_untar" : _updateFile.Substring(0, _updateFile.Length - fileInfo.Extension.Length);

            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]untar directory=" + _untarDir);

            // Any old extract folder is deleted with its contents, so files from an earlier
            // package cannot be copied again.
            if(Directory.Exists(_untarDir))
                Directory.Delete(_untarDir, true);

            Directory.CreateDirectory(_untarDir);

            ZipHelper helper = new ZipHelper();

            Boolean flag = helper.UnZip(_updateFile, _untarDir, null);

            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]untar update file result=" + flag.ToString());
            return flag;
        }

        /// <summary>
        /// 拷贝替换更新文件
        /// </summary>
        /// <returns>true/false</returns>
        private Boolean Replace()
        {
            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]start replace update file");

            DirectoryInfo folder = new DirectoryInfo(_untarDir);

            // The patch root is the parent of the first ReleaseNotes folder found; without one,
            // nothing is copied and false is returned.
            string patchDirectory = GetPatchDirectory(folder);
            
            if(patchDirectory == null)
                return false;

            Boolean flag = true;

            List<FileInfo> fileInfoList = new List<FileInfo>();
            DirectoryInfo updateDir = new DirectoryInfo(patchDirectory);

            GetAllFile(updateDir, fileInfoList);

            if (fileInfoList.Count > 0)
            {
                foreach (FileInfo f in fileInfoList)
                {
                    try
                    {
                        string destinationFile = f.FullName.Replace(patchDirectory, _targetDir);
                        string destinationDir = Path.GetDirectoryName(destinationFile);

                        if (!Directory.Exists(destinationDir))
                            Directory.CreateDirectory(destinationDir);

                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]replace source file=" + f.FullName + " to destination file=" + destinationFile);

                        f.CopyTo(destinationFile, true);
                    }
                    catch (Exception e)
                    {
                        // A failed copy marks the whole result false, but the loop keeps copying
                        // the remaining files.
                        flag = false;
                        Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]replace update file fail, error: " + e.Message);
                    }
                }
            }
            else
            {
                // An empty patch counts as failure, so the site is not restarted.
                flag = false;
            }

            Logger.Logger.Trace("UpdateLog", "[" + DateTime.Now.ToString() + "][Updater]finally replace update files result=" + flag);
            return flag;
        }

        /// <summary>
        /// 获取目录及其子目录下的所有文件
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="fileInfoList"></param>
        private void GetAllFile(DirectoryInfo folder, List<FileInfo> fileInfoList)
        {
            if (folder == null)
                return;


            FileInfo[] files = folder.GetFiles();
            DirectoryInfo[] dirs = folder.GetDirectories();

            if (files != null && files.Count() > 0)
                fileInfoList.AddRange(files.ToList<FileInfo>());

            if (dirs != null && dirs.Count() > 0)
            {
                foreach (DirectoryInfo d in dirs)
                {
                    if (d.Name == EXTKITS)
                    {
                        continue;
                    }
                    GetAllFile(d, fileInfoList);
                }
            }
        }

        /// <summary>
        /// 获取补丁目录
        /// </summary>
        /// <param name="folder">工作目录</param>
        /// <returns></returns>
        private string GetPatchDirectory(DirectoryInfo folder)
        {
            if (folder == null)
                return null;

            DirectoryInfo[] dirs = folder.GetDirectories();
            if (dirs != null && dirs.Count() > 0)
            {
                // Searches depth-first: each child is checked by name and, if it is not
                // ReleaseNotes, searched fully before its later siblings. So a deeper match under
                // an earlier folder wins, in the order GetDirectories returns.
                foreach (DirectoryInfo d in dirs)
                {
                    if (d.Name == RELEASE_NOTE_DIR)
                        return d.Parent.FullName;
                    else
                    {
                        string dir = GetPatchDirectory(d);
                        if (dir != null)
                            return dir;
                    }
                }
            }

            return null;
        }
    }
}
