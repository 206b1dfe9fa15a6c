using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using BelsaRix.AcsServer.Struct;

namespace BelsaRix.Modules.FileIO
{
    /// <summary>
    /// One working folder of the server's files: by default &lt;web root&gt;/RENVIRA_FILES/&lt;dir&gt;,
    /// created on demand. Named files in it are "&lt;name&gt;.xml".
    /// </summary>
    public class FileModel
    {
        public const string FILES_DIR = "RENVIRA_FILES";
        private const string XML_EXT = ".xml";
        /// <summary>
        /// Characters Windows refuses in a file name, plus the escape mark itself.
        /// </summary>
        private const string ESCAPED_CHARS = "%\\/:*?\"<>|";
        /// <summary>
        /// Readers and writers of the same files run on many threads (ACS, rules, requests).
        /// </summary>
        private static readonly object _fileLock = new object();

        private string _root = null;
        private string _dir = null;

        /// <summary>
        /// The folder every path of this model starts with; it exists once the model is built.
        /// </summary>
        public string CurrentDir { get; private set; }

        /// <param name="root">Base folder; null means the web application's root.</param>
        /// <param name="dir">Sub folder below RENVIRA_FILES, e.g. "ProvisionUiTmps/Models"; null for
        /// RENVIRA_FILES itself.</param>
        public FileModel(string root, string dir)
        {
            _root = root ?? HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
            if (!_root.EndsWith("/") && !_root.EndsWith("\\"))
                _root += "/";
            _dir = dir;
            SetDir(FILES_DIR);
        }

        /// <summary>
        /// Uses another folder below the web root instead of RENVIRA_FILES, e.g.
        /// "ExtKits/OverdueTracker"; the sub folder given to the constructor is kept.
        /// </summary>
        public void SetRootDir(string rootDir)
        {
            SetDir(rootDir);
        }

        /// <summary>
        /// Full path of the named XML file, e.g. GetFilePath("Common") gives CurrentDir/Common.xml.
        /// </summary>
        public string GetFilePath(string name)
        {
            return CurrentDir + "/" + name + XML_EXT;
        }

        /// <summary>
        /// Folder for a file sent to devices of one model with one TR-069 file type, created if
        /// missing, e.g. CurrentDir/R20A/1_Firmware_Upgrade_Image. The folder names keep only
        /// letters, digits, '.', '-' and '_' (others become '_'), because the path goes unencoded
        /// into the download URL the devices fetch.
        /// </summary>
        public string GetFileDir(string model, string fileType)
        {
            string dir = CurrentDir;
            foreach (string part in new string[] { model, fileType })
            {
                string name = UrlSafeName(part);
                if (name.Length > 0)
                    dir += "/" + name;
            }
            CreateDir(dir);
            return dir;
        }

        /// <summary>
        /// Writes the text (UTF-8, no BOM) as CurrentDir/fileName, replacing an older file.
        /// </summary>
        public bool StoreFile(string fileName, string content)
        {
            if (fileName == null || fileName.Trim().Length == 0 || content == null)
                return false;
            string path = CurrentDir + "/" + fileName;
            try
            {
                lock (_fileLock)
                {
                    CreateDir(CurrentDir);
                    File.WriteAllText(path, content, new UTF8Encoding(false));
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the parameter values stored for a device as CurrentDir/&lt;mac&gt;.xml; null when
        /// the file is missing or unreadable.
        /// </summary>
        public ParameterValueStructList GetParamValuesByMac(string mac)
        {
            if (mac == null || mac.Trim().Length == 0)
                return null;
            string path = GetFilePath(mac);
            try
            {
                lock (_fileLock)
                {
                    if (!File.Exists(path))
                        return null;
                    using (StreamReader reader = new StreamReader(path, Encoding.UTF8))
                    {
                        return ParameterValueStructList.Read(reader);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the files directly inside the folder (no sub folders); null when it does not exist.
        /// </summary>
        public RenviraFileList AllFileOfFolder(DirectoryInfo folder)
        {
            if (folder == null || !folder.Exists)
                return null;
            RenviraFileList list = new RenviraFileList();
            foreach (FileInfo file in folder.GetFiles())
            {
                // Unix keeps no creation time (Mono reports the status change time), so the earlier
                // of that and the last write is taken.
                DateTime created = file.CreationTime < file.LastWriteTime ? file.CreationTime : file.LastWriteTime;
                list.Add(new RenviraFile
                {
                    FileName = file.Name,
                    Extensioin = file.Extension,
                    Length = file.Length,
                    FullName = file.FullName,
                    Directory = file.DirectoryName,
                    CreateTime = created.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            return list;
        }

        /// <summary>
        /// Makes a name usable as a file name: '%' and the characters Windows forbids become "%XX"
        /// (hex), e.g. "A/B" gives "A%2FB". StrNameRecover reverses it.
        /// </summary>
        public static string StrNameEscaping(string name)
        {
            if (name == null)
                return null;
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (ESCAPED_CHARS.IndexOf(c) >= 0 || c < ' ')
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns the "%XX" marks of an escaped name back into characters; other text is kept.
        /// </summary>
        public static string StrNameRecover(string name)
        {
            if (name == null || name.IndexOf('%') < 0)
                return name;
            StringBuilder sb = new StringBuilder(name.Length);
            for (int i = 0; i < name.Length; i++)
            {
                int code;
                if (name[i] == '%' && i + 2 < name.Length
                    && int.TryParse(name.Substring(i + 1, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out code))
                {
                    sb.Append((char)code);
                    i += 2;
                }
                else
                    sb.Append(name[i]);
            }
            return sb.ToString();
        }

        private static string UrlSafeName(string name)
        {
            if (name == null)
                return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in name.Trim())
                sb.Append((c < 128 && char.IsLetterOrDigit(c)) || c == '.' || c == '-' || c == '_' ? c : '_');
            string safe = sb.ToString();
            // "." and ".." would leave the folder.
            return safe.Trim('.').Length == 0 ? "" : safe;
        }

        private void SetDir(string rootDir)
        {
            string dir = _root + CleanRelative(rootDir);
            string sub = CleanRelative(_dir);
            if (sub.Length > 0)
                dir += "/" + sub;
            CurrentDir = dir.TrimEnd('/', '\\');
            CreateDir(CurrentDir);
        }

        /// <summary>
        /// Keeps a relative folder below its base: empty, "." and ".." parts are dropped, so a
        /// user name such as "../x" stays inside.
        /// </summary>
        private static string CleanRelative(string dir)
        {
            if (dir == null)
                return "";
            List<string> parts = new List<string>();
            foreach (string part in dir.Split('/', '\\'))
            {
                string p = part.Trim();
                if (p.Length > 0 && p != "." && p != "..")
                    parts.Add(p);
            }
            return string.Join("/", parts);
        }

        private static void CreateDir(string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
                // A folder that cannot be made shows up later as a failed read or write.
            }
        }
    }
}
