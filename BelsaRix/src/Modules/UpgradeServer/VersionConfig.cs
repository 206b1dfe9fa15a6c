/*
 * Manages patch packages as VersionConfig records in VersionConfig.xml in the Firmware directory.
 * VersionManager reads that file again on every call and rewrites it after each change.
 * ParsePatchFile stores an uploaded zip, unpacks it into a temporary folder, and reads the version
 * and build time from a ReleaseNotes/version file. It returns an unsaved record with a download
 * URL, which AddVersionConfig then saves unless that version already exists. Listing and search
 * page the records newest first. GetLatestVersionConfig picks the highest four-part version above
 * a given one.
 */
using BelsaRix.Modules.FileIO;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Serialization;
using BelsaRix.Utils;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Network;

namespace BelsaRix.Modules.UpgradeServer
{
    /// <summary>
    /// One patch package: its four-part version, the zip file name in the Firmware directory, the
    /// download link and the creation-time text from the version file.
    /// </summary>
    public class VersionConfig
    {
        public String Version { get; set; }
        public String FileName { get; set; }
        public String DownloadUrl { get; set; }
        public String CreateTime { get; set; }
    }

    [Serializable]
    public class VersionConfigList : BindingList<VersionConfig>
    {
        private static XmlSerializer serializer = new XmlSerializer(typeof(VersionConfigList));

        /// <summary>
        /// A missing file gives an empty list rather than null.
        /// </summary>
        public static VersionConfigList Read(String file)
        {
            VersionConfigList configList;
            if (File.Exists(file))
            {
                using (Stream stream = File.OpenRead(file))
                {
                    configList = (VersionConfigList)serializer.Deserialize(stream);
                }
            }
            else
            {
                configList = new VersionConfigList();
            }
            return configList;
        }

        public void Write(String file)
        {
            String dir = Path.GetDirectoryName(file);
            if (!String.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // FileMode.Create truncates the file, so the whole list is rewritten.
            using (Stream stream = File.Open(file, FileMode.Create))
            {
                serializer.Serialize(stream, this);
            }
        }
    }

    public class VersionManager
    {
        public static String VER_CONFIG_FILE_NAME = "VersionConfig.xml";

        /// <summary>
        /// Four dot-separated digit runs, for example 1.2.3.4.
        /// </summary>
        private static String VERSION_REGEX = "\\d+\\.\\d+\\.\\d+\\.\\d+";

        private FileModel _firmwareModel = null;
        private String _versionConfigPath = null;

        public VersionManager()
        {
            _firmwareModel = new FileModel(null, "Firmware");
            _versionConfigPath = _firmwareModel.CurrentDir + "/" + VER_CONFIG_FILE_NAME;
        }

        /// <summary>
        /// Returns null, with errMsg set from a localized message key, in three cases: the name
        /// does not end with .zip (case-sensitive), unzipping fails, or no version file is found.
        /// The record is not saved here.
        /// </summary>
        public VersionConfig ParsePatchFile(HttpPostedFileBase file, out String errMsg)
        {
            errMsg = null;
            if (!file.FileName.EndsWith(".zip"))
            {
                errMsg =  LangHelper.GetLangByKey(null, "UM_TIP_FILE_EXT_ERR", "");
                return null;
            }

            // 1. Save file
            String fileName = Path.GetFileName(file.FileName);
            String filePath = _firmwareModel.CurrentDir + "/" + fileName;
            // A package with the same file name is replaced.
            if (File.Exists(filePath))
                File.Delete(filePath);
            file.SaveAs(filePath);

            VersionConfig versionConfig = null;

            // 2. Unzip
            ZipHelper zipHelper = new ZipHelper();
            // A timestamp-named folder keeps each extraction apart, and it is removed at the end.
            String unzippedDir = _firmwareModel.CurrentDir + "/" + TimeUtil.CurrentTimeStamp;
            if (zipHelper.UnZip(filePath, unzippedDir, null))
            {                
                // 3. Locate version file
                FileInfo verionFile;
                if (TryLocateVersionFile(unzippedDir, out verionFile))
                {
                    // 4. Parse Version Config
                    versionConfig = new VersionConfig();
                    versionConfig.FileName = fileName;
                    versionConfig.DownloadUrl = GetDownloadUrl(fileName);

                    using (StreamReader sr = new StreamReader(verionFile.FullName))
                    {
                        Regex regex = new Regex(VERSION_REGEX);
                        
                        // The first line supplies the version, as the first d.d.d.d run in it. The
                        // second line, trimmed, supplies the creation time. A version file with no
                        // lines is rejected.
                        String versionLine = sr.ReadLine();
                        Match match    = regex.Match(versionLine ?? String.Empty);
                        versionConfig.Version  = (match != null) ? match.Value : null;                        
                        String createTimeLine = sr.ReadLine();
                        versionConfig.CreateTime = (createTimeLine != null) ? createTimeLine.Trim() : String.Empty;
                        if (versionLine == null)
                        {
                            versionConfig = null;
                            errMsg = LangHelper.GetLangByKey(null, "UM_TIP_LOC_VER_FAIL", "");
                        }
                    }
                }
                else
                {
                    // When no version file is found, the uploaded zip is removed.
                    File.Delete(filePath);
                    errMsg = LangHelper.GetLangByKey(null, "UM_TIP_LOC_VER_FAIL", "");
                }
            }
            else
                errMsg = LangHelper.GetLangByKey(null, "UM_TIP_FIAL_UNZIP", "");

            // 5. Delete Unzip Dir
            Directory.Delete(unzippedDir, true);

            return versionConfig;
        }

        /// <summary>
        /// Every record whose version is in the list is removed together with its zip file. The
        /// list is rewritten even when nothing matched.
        /// </summary>
        public void DeleteVersionConfigs(List<String> versionList)
        {
            if ((versionList == null) || (versionList.Count == 0))
                return;
            
            // Read Version Config List
            VersionConfigList configList = VersionConfigList.Read(_versionConfigPath);
            if ((configList == null) || (configList.Count == 0))
                return;

            // Find version config to remove
            foreach (var versionCfg in configList.ToList())
            {
                if (versionList.Contains(versionCfg.Version))
                {
                    // Remove version config
                    configList.Remove(versionCfg);
                    
                    // Remove version file
                    String file = _firmwareModel.CurrentDir + "/" + versionCfg.FileName;
                    if (File.Exists(file))
                        File.Delete(file);
                }
            }

            // Rewrite version config to file
            configList.Write(_versionConfigPath);
        }
        
        public void AddVersionConfig(VersionConfig versionConfig)
        {
            if (versionConfig == null)
                return;

            VersionConfigList configList = VersionConfigList.Read(_versionConfigPath);
            if (configList == null)
                configList = new VersionConfigList();
            // A version that is already present is ignored silently, so the first upload of a
            // version stays.
            if (configList.ToList().Any(v => (v.Version == versionConfig.Version)))
                return;

            configList.Add(versionConfig);
            configList.Write(_versionConfigPath);
        }

        /// <summary>
        /// total is the number of all records. Returns null for an empty list or for a start at or
        /// past the count.
        /// </summary>
        public List<VersionConfig> GetVersionConfigs(int start, int limit, out Int64 total)
        {
            total = 0;
            VersionConfigList configList = VersionConfigList.Read(_versionConfigPath);
            if ((configList == null) || (configList.Count == 0))
                return null;
            total = configList.Count;

            if (configList.Count > start)
            {
                return configList.OrderByDescending(verCfg => verCfg.CreateTime)
                                 .Skip(start).Take(limit).ToList();
            }
            return null;
        }

        /// <summary>
        /// total counts all records, not the matches. Matching is a case-sensitive substring test
        /// on the version or the file name.
        /// </summary>
        public List<VersionConfig> SearchVersionConfigs(int start, int limit, String condition, out Int64 total)
        {
            total = 0;
            VersionConfigList configList = VersionConfigList.Read(_versionConfigPath);
            if ((configList == null) || (configList.Count == 0))
                return null;
            total = configList.Count;

            if (configList.Count > start)
            {
                return configList.Where(verCfg => verCfg.Version.Contains(condition) ||
                                                  verCfg.FileName.Contains(condition))
                                 .OrderByDescending(verCfg => verCfg.CreateTime)
                                 .Skip(start).Take(limit).ToList();
            }
            return null;
        }

        public VersionConfig GetLatestVersionConfig(String currVersion)
        {
            VersionConfigList configList = VersionConfigList.Read(_versionConfigPath);
            if ((configList == null) || (configList.Count == 0))
                return null;

            VersionConfig latestVersionCfg = null;
            String latestVersion = currVersion;

            foreach (var versionCfg in configList)
            {
                if (IsLatestVersion(versionCfg.Version, latestVersion))
                {
                    latestVersion = versionCfg.Version;
                    latestVersionCfg = versionCfg;
                }
            }
            return latestVersionCfg;
        }

        /// <summary>
        /// True only when currVersion is strictly higher than latestVersion. A blank candidate
        /// returns false and a blank baseline returns true. After that, a candidate without exactly
        /// four parts returns false and a baseline without four parts returns true.
        /// </summary>
        private Boolean IsLatestVersion(String currVersion, String latestVersion)
        {
            if ((currVersion == null) || (currVersion.Trim().Length == 0))
                return false;
            if ((latestVersion == null) || (latestVersion.Trim().Length == 0))
                return true;

            String[] currVerNums = currVersion.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if ((currVerNums == null) || (currVerNums.Length != 4))
                return false;
            
            String[] latestVerNums = latestVersion.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if ((latestVerNums == null) || (latestVerNums.Length != 4))
                return true;

            for (int i = 0; i < 4; i ++)
            {
                int currNum, latestNum;
                // Parts compare as numbers when both parse, so 10 ranks above 9. Otherwise they
                // compare as strings. Equal versions end the loop and return false.
                int rest = (int.TryParse(currVerNums[i], out currNum) && int.TryParse(latestVerNums[i], out latestNum))
                           ? currNum.CompareTo(latestNum)
                           : currVerNums[i].CompareTo(latestVerNums[i]);
                if (rest == 0)
                    continue;
                else
                    return (rest > 0);
            }
            return false;
        }

        /// <summary>
        /// The first version file found in the depth-first scan wins.
        /// </summary>
        private Boolean TryLocateVersionFile(String patchDir, out FileInfo versionFile)
        {
            versionFile = null;
            if (!Directory.Exists(patchDir))
                return false;
            List<FileInfo> fileList = new List<FileInfo>();
            SearchVersionFile(patchDir, fileList);
            if (fileList.Count > 0)
            {
                versionFile = fileList[0];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks subdirectories depth first. A folder named exactly ReleaseNotes is checked for
        /// files named exactly version and is not descended into; any other folder is searched
        /// recursively. Files directly in versionDir are never examined.
        /// </summary>
        private void SearchVersionFile(String versionDir, List<FileInfo> fileList)
        {
            if (!Directory.Exists(versionDir))
                return;
            DirectoryInfo[] subDirs = new DirectoryInfo(versionDir).GetDirectories();
            if ((subDirs == null) || (subDirs.Length == 0))
                return;
            foreach (var subDir in subDirs)
            {
                if (subDir.Name == "ReleaseNotes")
                {
                    FileInfo[] dirFiles = subDir.GetFiles();
                    if ((dirFiles == null) || (dirFiles.Length == 0))
                        return;
                    foreach (var file in dirFiles)
                    {
                        if (file.Name == "version")
                            fileList.Add(file);
                    }
                }
                else
                    SearchVersionFile(subDir.FullName, fileList);
            }
        }


        private String GetDownloadUrl(String fileName)
        {
            String url = "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/zh-CN/File/Get";
            String path = HttpUtility.UrlEncode("RENVIRA_FILES/Firmware/" + fileName);
            return (url + "?file=" + path);
        }
    }
}
