/*
 * Lists and deletes exported .xls log files under ExtKits/OverdueTracker for one log type and one
 * user, grouped by the date in each file name. The constructor either builds the date-to-files map
 * by scanning the type's directory or reuses a map held in the ASP.NET runtime cache, keyed by
 * type and user id. That cache entry depends on the directory, so any change there evicts it and
 * the next instance scans again. A file name is read as a type prefix plus owner, an underscore,
 * then a date. For device log types the owner is a MAC whose device must belong to the user; for
 * the other types the owner must equal the user id.
 */
using BelsaRix.Core;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Modules.FileIO;
using BelsaRix.Utils;
using MiraLin.Entity.Account;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;

namespace BelsaRix.Modules.Log
{
    public class OverdueLogModel
    {
        private const string ALERT_DIR = "alert";
        private const string DOWNLOAD_LOG_DIR = "downloadlog";
        private const string EGS_LOG_DIR = "egslog";
        private const string LOG_DIR = "Log";
        private const string TRACE_LOG_DIR = "tracelog";
        private const string EXT = ".xls";
        private const int ENTITIES = 100;
        // <FileDate, FileList>
        public Dictionary<string, List<FileIO.RenviraFile>> LogDict { get; private set; }
        private Modules.FileIO.FileModel _fileModel = null;
        private OverdueLogType _logType = OverdueLogType.LOG;
        /// <summary>
        /// Set as a side effect of GetLogDir: true for EGS_LOG and TRACE_LOG, whose file names
        /// carry a device MAC instead of a user id.
        /// </summary>
        private bool _deviceLog = false;
        private DeviceProxy _deviceProxy = null;
        private string _userId = null;
        private string _username = null;
        public OverdueLogModel(string username, string userId, OverdueLogType logType)
        {
            LogDict = new Dictionary<string, List<FileIO.RenviraFile>>();
            _username = username;
            _userId = userId;
            _logType = logType;
            _deviceProxy = new DeviceProxy();
            _fileModel = new FileIO.FileModel(null, null);
            _fileModel.SetRootDir("ExtKits/OverdueTracker");
            System.Web.Caching.Cache cache = HttpRuntime.Cache;
            // One cached map per log type and user id. Every instance that reads that key shares
            // the same map object.
            string cacheKey = _logType.ToString() + "_" + _userId;
            if (cache.Get(cacheKey) == null)
            {                
                PrepareLogs();
                // The dependency watches the scanned directory, so adding, removing or changing
                // files there evicts the map.
                CacheDependency dependency = new CacheDependency(GetLogDir());
                cache.Insert(cacheKey, LogDict, dependency);
            }
            else
            {
                // On a cache hit, neither PrepareLogs nor GetLogDir runs here, so _deviceLog keeps
                // its default of false.
                LogDict = (Dictionary<string, List<FileIO.RenviraFile>>)cache.Get(cacheKey);
            }           
        }
        /// <summary>
        /// Returns the files dated exactly that many days before today, matched by a yyyy-MM-dd
        /// key: 0 gives today's files and 1 gives yesterday's. Returns null when no file has that
        /// date.
        /// </summary>
        public List<RenviraFile> Skip(int days)
        {
            string strDate;
            DateTime dt = DateTime.Now;
            dt = dt.AddDays(-days);
            strDate = dt.ToString("yyyy-MM-dd");     
            return GetLogsByDate(strDate);
        }
        /// <summary>
        /// The full path of fileName must resolve inside this type's directory. If it does not, or
        /// if the file is absent, nothing happens.
        /// </summary>
        public void DeleteFile(string fileName)
        {
            string path = GetFilePath(fileName);
            if (!IsInsideDir(path, GetLogDir()))
                return;
            if (File.Exists(path))
                File.Delete(path);
        }
        /// <summary>
        /// Both paths are normalised and one separator is appended to the directory, so a sibling
        /// such as alert2 does not count as inside alert. Any exception while resolving paths
        /// counts as outside, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideDir(string path, string dir)
        {
            try
            {
                string baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Plain concatenation with no checks; DeleteFile checks the result before using it.
        /// </summary>
        public string GetFilePath(string fileName)
        {
            string dir = GetLogDir();            
            return dir + "/" + fileName;
        }

        /// <summary>
        /// Returns the list stored in the cached map itself, so a caller's changes to it reach the
        /// shared map.
        /// </summary>
        public List<FileIO.RenviraFile> GetLogsByDate(string date)
        {
            if (LogDict == null || LogDict.Count == 0)
                return null;
            if (LogDict.Keys == null || !LogDict.Keys.Contains(date))
                return null;
            return LogDict[date];
        }
        /// <summary>
        /// GetLogDir must run first because it sets _deviceLog, which LogBelong2CurrentUser and the
        /// Owner assignment read. A file is kept only if it has the .xls extension, a date can be
        /// read from its name and its owner belongs to this user.
        /// </summary>
        private void PrepareLogs()
        {
            string dir = GetLogDir();
            DirectoryInfo strLogDir = new DirectoryInfo(dir);
            FileIO.RenviraFileList fileList = _fileModel.AllFileOfFolder(strLogDir);
            if (fileList == null || fileList.Count == 0)
                return;
            foreach (RenviraFile file in fileList)
            {
                if (file.Extensioin != EXT)
                    continue;
                string fileDate = GetFileDate(file.FileName);
                if (fileDate == null)
                {
                    continue;
                }
                string owner = GetFileOwner(file.FileName);
                if (!LogBelong2CurrentUser(owner))
                {
                    continue;
                }
                // Device logs keep the MAC as owner; user logs show the username.
                file.Owner = _deviceLog ? owner : _username;
                if (LogDict.Keys != null && LogDict.Keys.Contains(fileDate))
                    LogDict[fileDate].Add(file);
                else
                    LogDict.Add(fileDate, new List<RenviraFile>() { file });
            }
        }
        private bool LogBelong2CurrentUser(string owner)
        {
            if (_deviceLog)
            {
                DeviceEntity dev = Manage.Instance?.GetDeviceByMac(owner);
                if (dev != null && dev.OwnerId == _userId)
                    return true;
            }
            else
            {
                if (owner == _userId)
                    return true;
            }
            return false;              
        }
       /// <summary>
       /// Takes the part before the first underscore and drops as many leading characters as the
       /// type's directory name has. For EGS_LOG, egslogABC_x.xls gives ABC. A name with no
       /// underscore gives null.
       /// </summary>
       private string GetFileOwner(string fileName)
        {
            if (fileName == null || fileName.Trim().Length == 0)
                return null;          
            string[] items = fileName.Split(new char[] { '_' });
            if (items.Length >= 2)
            {
                string owner = items[0];
                int length = 0;
                switch (_logType)
                {
                    case OverdueLogType.ALERT:
                        length = ALERT_DIR.Length;
                        break;
                    case OverdueLogType.DOWNLOAD_LOG:
                        length = DOWNLOAD_LOG_DIR.Length;
                        break;
                    case OverdueLogType.EGS_LOG:
                        length = EGS_LOG_DIR.Length;
                        break;
                    case OverdueLogType.TRACE_LOG:
                        length = TRACE_LOG_DIR.Length;
                        break;
                    default:
                        length = LOG_DIR.Length;
                        break;
                }
                owner = owner.Substring(length);
                return owner;
            }
            return null;
        }
        /// <summary>
        /// With exactly two parts, the date is the second part minus its last four characters,
        /// which strips the .xls extension: Log42_D.xls gives D. With more parts the second part is
        /// used as is. A name with no underscore gives null, and PrepareLogs then skips the file.
        /// </summary>
        private string GetFileDate(string fileName)
        {
            if (fileName == null || fileName.Trim().Length == 0)
                return null;
            string date = null;
            string[] items = fileName.Split(new char[] { '_' });
            if (items.Length == 2)
            {
                date = items[1];
                date = date.Substring(0, date.Length - 4);
            }
            else if (items.Length > 2)
            {
                date = items[1];                
            }
            return date;
        }
        /// <summary>
        /// Builds the directory path for the current log type and, as a side effect, sets
        /// _deviceLog. Callers that read _deviceLog must call this first.
        /// </summary>
        private string GetLogDir()
        {
            string dir = _fileModel.CurrentDir;
            switch (_logType)
            {
                case OverdueLogType.ALERT:
                    _deviceLog = false;
                    return dir + "/" + ALERT_DIR;
                case OverdueLogType.DOWNLOAD_LOG:
                    _deviceLog = false;
                    return dir + "/" + DOWNLOAD_LOG_DIR;
                case OverdueLogType.EGS_LOG:
                    _deviceLog = true;
                    return dir + "/" + EGS_LOG_DIR;
                case OverdueLogType.TRACE_LOG:
                    _deviceLog = true;
                    return dir + "/" + TRACE_LOG_DIR;
                default:
                    _deviceLog = false;
                    return dir + "/" + LOG_DIR;
            }
        }     
    }
}
