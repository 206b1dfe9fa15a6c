/*
 * Reads release information from a ReleaseNotes folder under the application base directory. The
 * constructor reads the version file, whose first two lines give the current version and its
 * creation time. GetHistoryVersion lists html files whose names look like letters followed by
 * three dotted numbers. GetReleaseNote loads one such file and replaces its $KEY$ placeholders
 * through LanguageTranslater. GetServerUrl reads an app setting and falls back to a built-in
 * address. ReleaseNote in VersionInfo is not filled here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace BelsaRix.Maintain.VersionManagement
{
    public class VersionInfo
    {
        public string Version { get; set; }
        public string CreateTime { get; set; }
        public string ReleaseNote { get; set; }
    }

    public class ReleaseManage
    {
        /// <summary>
        /// 版本文件名
        /// </summary>
        private const string VERSION_FILE = @"version";

        /// <summary>
        /// 程序的发布页面地址，相对于根路径
        /// </summary>
        private const string RELEASE_PATH = @"ReleaseNotes";

        /// <summary>
        /// 当前版本信息
        /// </summary>
        public VersionInfo CurrentVersion { get; private set; }

        /// <summary>
        /// 管理平台的根路径
        /// </summary>
        private string _rootDir = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ReleaseManage()
        {
            _rootDir = AppDomain.CurrentDomain.BaseDirectory;
            CurrentVersion = GetCurrentVersion();
        }

        /// <summary>
        /// 获取版本文件存放的路径文件夹地址
        /// </summary>
        public string VersionDir
        {
            get
            {
                string path = _rootDir + RELEASE_PATH;
                // Reading VersionDir creates the folder when it is absent, so the constructor and
                // the listing methods can also create a directory on disk.
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// 获取当前版本
        /// </summary>
        /// <returns></returns>
        private VersionInfo GetCurrentVersion()
        {
            string versionFile = this.VersionDir + @"\" + VERSION_FILE;
            VersionInfo info = null;
            if (File.Exists(versionFile))
            {                
                string[] strs = File.ReadAllLines(versionFile);
                // A file with fewer than two lines leaves CurrentVersion null, and any lines after
                // the second are ignored.
                if (strs.Length >= 2)
                {
                    info = new VersionInfo();
                    info.Version = strs[0];
                    info.CreateTime = strs[1];
                }
            }
            return info;
        }

        /// <summary>
        /// 获取历史版本信息
        /// </summary>
        /// <returns></returns>
        public List<string> GetHistoryVersion()
        {
            DirectoryInfo dir = new DirectoryInfo(VersionDir);
            if (dir == null) return null;
            List<String> folders = new List<string>();
            FileInfo[] files = dir.GetFiles();
            // For example, the file v1.2.3.html gives v1.2.3, which matches, while 1.2.3.html and
            // v1.2.html do not match. The extension check is case-sensitive, so .HTML files are
            // skipped.
            string regularExp = @"^[a-zA-Z]+[0-9]+[.][0-9]+[.][0-9]+$";            
            Regex regex = new Regex(regularExp);
            foreach (FileInfo file in files)
            {
                string extension = file.Extension;                
                if(extension == ".html")
                {
                    string version = file.Name.Replace(extension, "");                    
                    if (regex.Match(version).Success) folders.Add(version);
                }                
            }
            return folders;
        }

        /// <summary>
        /// 获取版本发布信息
        /// </summary>
        /// <param name="version"></param>
        /// <returns></returns>
        public string GetReleaseNote(string version)
        {
            string file = VersionDir + @"\" + version + ".html";
            // A missing note file returns null, not an empty string.
            if (!File.Exists(file)) return null;
            string content = File.ReadAllText(file);
            LanguageTranslater translater = new LanguageTranslater();
            string realContent = translater.AdaptContent(content);
            return realContent;
        }

        /// <summary>
        /// 获取服务器地址
        /// </summary>
        /// <returns></returns>
        public string GetServerUrl()
        {
            // Web.config's ReleaseServerUrl points the check at another server (here 127.0.0.1).
            return System.Configuration.ConfigurationManager.AppSettings["ReleaseServerUrl"] ?? "http://renvira.example";
        }
    }
}
