/*
 * Keeps firmware upgrade entries for device models. Each entry has a text descriptor named
 * vendor_model_hw.txt in the Firmware directory and a record in UpgradeConfig.xml in the same
 * directory. The constructor loads the XML index once into _upgConfigList, and every method that
 * changes the list writes it back through RegisterUpgradeConfig or Write. AddUpgradeConfig writes
 * a new descriptor, and CheckUpgradeConfigFile rebuilds an entry by parsing an existing
 * descriptor's name. GetUpgradeConfigContent returns a descriptor with its firmware name turned
 * into a download URL, and the list methods page entries newest first.
 */
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Network;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace BelsaRix.Modules.UpgradeServer
{
    public class UpgradeManager
    {
        /// <summary>
        /// Index file name, resolved inside FirmwareModel.CurrentDir.
        /// </summary>
        public static String UPG_CONFIG_FILE_NAME = "UpgradeConfig.xml";

        public FileModel FirmwareModel { get; private set; }
        /// <summary>
        /// Returns 0 when the list was never loaded.
        /// </summary>
        public long UpgradeConfigCount
        {
            get
            {
                if (_upgConfigList == null)
                    return 0;
                else
                    return _upgConfigList.Count;
            }
        }

        /// <summary>
        /// Line prefixes of the descriptor format. Parse and GetUpgradeConfigContent look for the
        /// Firmware line.
        /// </summary>
        private readonly String FLAG_VER = "Version=";
        private readonly String FLAG_FW = "Firmware=";
        private readonly String FLAG_TIME = "BuildTime=";
        private readonly String FLAG_INFO = "Info=";

        private String _firmwareConfig = null;
        private UpgradeConfigList _upgConfigList = null;

        public UpgradeManager()
        {
            FirmwareModel = new FileModel(null, "Firmware");
            _firmwareConfig = FirmwareModel.CurrentDir + "/" + UPG_CONFIG_FILE_NAME;
            _upgConfigList = UpgradeConfigList.Read(_firmwareConfig);
        }

        /// <summary>
        /// Linear search on the exact, case-sensitive descriptor file name. Returns the first
        /// match, or null.
        /// </summary>
        private UpgradeConfig GetUpgradeConfigByName(String configFileName)
        {
            if ((_upgConfigList == null) || (_upgConfigList.Count == 0))
                return null;
            foreach (var item in _upgConfigList)
            {
                if (item.ConfigFileName == configFileName)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Returns false when any argument is blank or an identical entry already exists. Otherwise
        /// it replaces any entry or descriptor with the same name, writes a new descriptor and
        /// saves the index.
        /// </summary>
        public Boolean AddUpgradeConfig(String model, String swVersion, String vendor, String hwVersion, String firmware)
        {
            if ((model == null) || (model.Trim().Length == 0) || (swVersion == null) || 
                (swVersion.Trim().Length == 0) || (vendor == null) || (vendor.Trim().Length == 0) || 
                (hwVersion == null) || (hwVersion.Trim().Length == 0) ||
                (firmware == null) || (firmware.Trim().Length == 0))
            {
                return false;
            }
            // Vendor, model and hardware version are lowercased so that the file name and the
            // stored values match whatever the input case. The software version keeps its case.
            model = model.ToLower();
            vendor = vendor.ToLower();
            hwVersion = hwVersion.ToLower();
            
            String filename = FileModel.StrNameEscaping(vendor) + "_" + 
                              FileModel.StrNameEscaping(model)  + "_" + 
                              FileModel.StrNameEscaping(hwVersion) + ".txt";
            String file = FirmwareModel.CurrentDir + "/" + filename;
            UpgradeConfig registered = GetUpgradeConfigByName(filename);
            // A descriptor on disk without a list entry is also replaced, and so is an entry
            // without a file.
            if (File.Exists(file) || (registered != null))
            {
                // When every field is equal nothing would change, so the existing files are kept
                // and false is returned.
                if (registered != null && registered.FirmwareName == firmware 
                    && registered.ConfigFileName == filename && registered.Vendor == vendor 
                    && registered.Model == model && registered.HardwareVersion == hwVersion 
                    && registered.SoftwareVersion == swVersion)
                    return false;

                _upgConfigList.Remove(registered);
                File.Delete(file);                
            }
            
            // Only the firmware's file name is stored and written. The download link and the
            // deletion both join it to CurrentDir.
            firmware = Path.GetFileName(firmware);

            // Writes four UTF-8 lines, for example Version=1.0, Firmware=fw.bin,
            // BuildTime=yyyy.MM.dd HH:mm:ss and Info=txt.
            StringBuilder sb = new StringBuilder();
            sb.Append(FLAG_VER + swVersion);
            sb.AppendLine();
            sb.Append(FLAG_FW + firmware);
            sb.AppendLine();
            sb.Append(FLAG_TIME + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
            sb.AppendLine();
            sb.Append(FLAG_INFO + "txt");
            sb.AppendLine();
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);

            UpgradeConfig upgConfig = new UpgradeConfig();
            upgConfig.Vendor = vendor;
            upgConfig.Model = model;
            upgConfig.HardwareVersion = hwVersion;
            upgConfig.SoftwareVersion = swVersion;
            upgConfig.FirmwareName = firmware;
            upgConfig.ConfigFileName = filename;
            
            RegisterUpgradeConfig(upgConfig);
            return true;
        }

        /// <summary>
        /// Appends without checking for duplicates and saves the full index at once.
        /// </summary>
        public void RegisterUpgradeConfig(UpgradeConfig upgConfig)
        {
            _upgConfigList.Add(upgConfig);
            _upgConfigList.Write(_firmwareConfig);
        }

        /// <summary>
        /// Returns false when the file is missing or its name does not parse. Otherwise the parsed
        /// entry, with a fresh CreateTime, takes the place of any entry with the same descriptor
        /// name.
        /// </summary>
        public Boolean CheckUpgradeConfigFile(String file)
        {
            if (!File.Exists(file))
                return false;
            UpgradeConfig upgConfig = Parse(file);
            if (upgConfig == null)
                return false;
            // This removal drops only the old list entry and keeps the files on disk.
            _upgConfigList.Remove(GetUpgradeConfigByName(upgConfig.ConfigFileName));
            RegisterUpgradeConfig(upgConfig);
            return true;
        }

        /// <summary>
        /// Example: for acme_x1_hw2.txt, the last "_hw" gives hwv "_hw2" and leaves acme_x1. The
        /// last "_" then gives model "_x1" and leaves vendor acme. The leading underscores are cut,
        /// so Model is x1 and HardwareVersion is hw2. A name without "_hw", or without a further
        /// underscore, returns null.
        /// </summary>
        private UpgradeConfig Parse(String file)
        {            
            if (String.IsNullOrEmpty(file) || (file.Trim().Length == 0))
                return null;
            if (!File.Exists(file))
                return null;
            String fileName = Path.GetFileName(file);
            String fileNameExcludeExtension = Path.GetFileNameWithoutExtension(file);
            int hwIndex = fileNameExcludeExtension.LastIndexOf("_hw");
            if (hwIndex < 0)
                return null;            
            String hwv = fileNameExcludeExtension.Substring(hwIndex);
            fileNameExcludeExtension = fileNameExcludeExtension.Replace(hwv, "");

            int modelIndex = fileNameExcludeExtension.LastIndexOf("_");
            if (modelIndex < 0)
                return null;            
            String model = fileNameExcludeExtension.Substring(modelIndex);
            String vendor = fileNameExcludeExtension.Replace(model, "");

            UpgradeConfig upgConfig = new UpgradeConfig();
            upgConfig.ConfigFileName = fileName;
            upgConfig.Vendor = vendor;
            upgConfig.Model = model.Substring(1);
            upgConfig.HardwareVersion = hwv.Substring(1);

            // Only the first Firmware line is read. SoftwareVersion stays unset.
            String strTemp = null;
            StreamReader reader = new StreamReader(file, Encoding.UTF8);
            while ((strTemp = reader.ReadLine()) != null)
            {
                strTemp = strTemp.Trim();
                if (strTemp.StartsWith(FLAG_FW))
                {
                    upgConfig.FirmwareName = strTemp.Replace(FLAG_FW, "");
                    break;
                }
            }
            reader.Close();
            reader.Dispose();

            return upgConfig;
        }

        /// <summary>
        /// Path.GetFileName keeps only the last segment of the query, so only files directly in
        /// CurrentDir are looked up. Returns null for a blank query or a missing file.
        /// </summary>
        public String GetUpgradeConfigContent(String query)
        {
            if (String.IsNullOrEmpty(query) || (query.Trim().Length == 0))
                return null;
            String fileName = Path.GetFileName(query);
            String file = FirmwareModel.CurrentDir + "/" + fileName;
            if (!File.Exists(file))
                return null;
            
            StringBuilder ctnSb = new StringBuilder();
            String strTemp = null;
            StreamReader reader = new StreamReader(file, Encoding.UTF8);
            while ((strTemp = reader.ReadLine()) != null)
            {
                strTemp = strTemp.Trim();
                if (strTemp.StartsWith("Firmware="))
                {
                    String downloadUrl = "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/en-US/File/Get?file=" +
                                                     FirmwareModel.CurrentDir.Replace(HttpRuntime.AppDomainAppPath.ToString(), "");
                    strTemp = strTemp.Replace("Firmware=", "Firmware=" + downloadUrl + "/");
                }
                ctnSb.Append(strTemp);
                ctnSb.AppendLine();
            }
            reader.Close();
            reader.Dispose();

            return ctnSb.ToString();
        }

        /// <summary>
        /// Names that are not in the list are ignored. For each match, the descriptor and the
        /// firmware file are deleted, and the index is saved once if anything was removed.
        /// </summary>
        public void DeleteUpgradeConfigs(List<String> upgCfgList)
        {
            if ((upgCfgList == null) || (upgCfgList.Count == 0))
                return;
            if ((_upgConfigList == null) || (_upgConfigList.Count == 0))
                return;
            // Matches are collected first because removing from _upgConfigList while enumerating
            // it would throw.
            List<UpgradeConfig> toRemove = new List<UpgradeConfig>();
            foreach (var item in _upgConfigList)
            {
                if (upgCfgList.Contains(item.ConfigFileName))
                    toRemove.Add(item);
            }
            if (toRemove.Count > 0)
            {                
                foreach (var item in toRemove)
                {
                    String cfgFile = FirmwareModel.CurrentDir + "/" + item.ConfigFileName;
                    String fwFile = FirmwareModel.CurrentDir + "/" + item.FirmwareName;
                    if (File.Exists(cfgFile))
                        File.Delete(cfgFile);
                    if (File.Exists(fwFile))
                        File.Delete(fwFile);
                    _upgConfigList.Remove(item);
                }
                _upgConfigList.Write(_firmwareConfig);
            }
        }

        /// <summary>
        /// Returns null for an empty list or when start is at or past the count. For example, 25
        /// entries with start 20 and limit 10 give the 5 oldest entries.
        /// </summary>
        public List<UpgradeConfig> GetUpgradeConfigs(int start, int limit, String order, String orderType)
        {
            if ((_upgConfigList == null) || (_upgConfigList.Count == 0))
                return null;
            if (_upgConfigList.Count > start)
            {
                return _upgConfigList.OrderByDescending(upgCfg => upgCfg.CreateTime)
                                     .Skip(start).Take(limit).ToList();
            }
            return null;
        }

        /// <summary>
        /// Case-sensitive substring match on model, vendor, hardware version or CreateTime. start
        /// is checked against the whole list, so a start below the total but past the matches gives
        /// an empty list rather than null.
        /// </summary>
        public List<UpgradeConfig> SearchUpgradeConfigs(int start, int limit, String condition, String order, String orderType)
        {
            if ((_upgConfigList == null) || (_upgConfigList.Count == 0))
                return null;
            if (_upgConfigList.Count > start)
            {
                return _upgConfigList.Where(
                        upgCfg => (upgCfg.Model.Contains(condition) ||
                                   upgCfg.Vendor.Contains(condition) ||
                                   upgCfg.HardwareVersion.Contains(condition) ||
                                   upgCfg.CreateTime.Contains(condition)))
                                   .OrderByDescending(upgCfg => upgCfg.CreateTime)
                                   .Skip(start).Take(limit).ToList();
            }
            return null;
        }
    }
}
