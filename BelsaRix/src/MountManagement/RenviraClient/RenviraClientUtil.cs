using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelsaRix.Modules.FileIO;
using BelsaRix.Config;
using BelsaRix.Modules.Log;

namespace BelsaRix.MountManagement.RenviraClient
{
    /// <summary>
    /// Where the RENVIRA clients live. Under RENVIRA_CLIENTS_DIR (&lt;web root&gt;/ExtKits/RenviraClients):
    /// RENVIRA_Client.zip (uploaded package), RENVIRA_Client/ (the unpacked package, copied to
    /// each account), Users/&lt;user&gt;/ (that account's copy: SolmeRo.exe + FlmConfig.xml) and
    /// UpdateFailClients.xml (clients the last update could not replace).
    /// </summary>
    public static class RenviraClientUtil
    {
        public const string PIPE_PREFIX = "RenviraClient_";
        public const string CLIENT_EXE = "SolmeRo.exe";
        public const string CLIENT_CONFIG_FILE = "FlmConfig.xml";
        public const string CLIENT_PACKAGE = "RENVIRA_Client.zip";
        public const string CLIENT_TEMPLATE_DIR = "RENVIRA_Client";
        public const string USERS_DIR = "Users";
        private const string UPDATE_FAIL_FILE = "UpdateFailClients.xml";

        private static readonly object _installLock = new object();

        public static readonly string RENVIRA_CLIENTS_DIR = InitClientsDir();

        /// <summary>
        /// Configs (RenviraClientConfigList) of the clients the last update left unchanged.
        /// </summary>
        public static string UpdateFailFile
        {
            get { return RENVIRA_CLIENTS_DIR + "/" + UPDATE_FAIL_FILE; }
        }

        /// <summary>
        /// Pipe the account's client listens on, e.g. "RenviraClient_alice".
        /// </summary>
        public static string GetPipeName(string user)
        {
            return PIPE_PREFIX + user;
        }

        public static string GetClientDir(string user)
        {
            return RENVIRA_CLIENTS_DIR + "/" + USERS_DIR + "/" + ToDirName(user);
        }

        public static string GetClientExe(string user)
        {
            return GetClientDir(user) + "/" + CLIENT_EXE;
        }

        public static string GetUserFlmCfgFile(string user)
        {
            return GetClientDir(user) + "/" + CLIENT_CONFIG_FILE;
        }

        /// <summary>
        /// The account's client config list (one FlmConfig); empty when it has no client.
        /// </summary>
        public static RenviraClientConfigList GetUserFlmCfgList(string user)
        {
            if (string.IsNullOrEmpty(user))
                return new RenviraClientConfigList();
            try
            {
                return RenviraClientConfigList.Read(GetUserFlmCfgFile(user));
            }
            catch (Exception ex)
            {
                Logger.Trace("RenviraClient", "Unreadable client config of " + user + ": " + ex.Message, false, LogType.WARN);
                return new RenviraClientConfigList();
            }
        }

        /// <summary>
        /// User names of all accounts that have a client folder with a config.
        /// </summary>
        public static List<string> GetClientUsers()
        {
            List<string> users = new List<string>();
            string usersDir = RENVIRA_CLIENTS_DIR + "/" + USERS_DIR;
            if (!Directory.Exists(usersDir))
                return users;
            foreach (string dir in Directory.GetDirectories(usersDir))
            {
                string configFile = dir + "/" + CLIENT_CONFIG_FILE;
                if (!File.Exists(configFile))
                    continue;
                try
                {
                    FlmConfig config = RenviraClientConfigList.Read(configFile).FirstOrDefault();
                    if (config != null && !string.IsNullOrEmpty(config.Username))
                        users.Add(config.Username);
                }
                catch
                {
                }
            }
            return users;
        }

        /// <summary>
        /// Copies the client program into the account's folder (its config is kept). Without
        /// overwrite an installed copy is left as it is. True when the copy is complete.
        /// </summary>
        public static bool InstallClient(string user, bool overwrite)
        {
            if (string.IsNullOrEmpty(user))
                return false;
            lock (_installLock)
            {
                string clientDir = GetClientDir(user);
                if (!overwrite && File.Exists(clientDir + "/" + CLIENT_EXE))
                    return true;
                string templateDir = RENVIRA_CLIENTS_DIR + "/" + CLIENT_TEMPLATE_DIR;
                if (!File.Exists(templateDir + "/" + CLIENT_EXE) && !UnpackPackage())
                    return false;
                List<string> failed = new List<string>();
                CopyDirectory(templateDir, clientDir, failed);
                if (failed.Count > 0)
                    Logger.Trace("RenviraClient", "Client files of " + user + " not replaced: " + string.Join(", ", failed), false, LogType.WARN);
                return failed.Count == 0 && File.Exists(clientDir + "/" + CLIENT_EXE);
            }
        }

        /// <summary>
        /// Unpacks RENVIRA_Client.zip as the new RENVIRA_Client folder: the folder of the archive
        /// that holds SolmeRo.exe becomes its root. False (old folder kept) when the archive is
        /// missing, unreadable or has no SolmeRo.exe.
        /// </summary>
        public static bool UnpackPackage()
        {
            lock (_installLock)
            {
                string package = RENVIRA_CLIENTS_DIR + "/" + CLIENT_PACKAGE;
                string templateDir = RENVIRA_CLIENTS_DIR + "/" + CLIENT_TEMPLATE_DIR;
                string unpackDir = templateDir + "_unpack";
                if (!File.Exists(package))
                    return false;
                try
                {
                    if (Directory.Exists(unpackDir))
                        Directory.Delete(unpackDir, true);
                    if (!new ZipHelper().UnZip(package, unpackDir, null))
                        return false;
                    string exe = Directory.GetFiles(unpackDir, CLIENT_EXE, SearchOption.AllDirectories)
                        .OrderBy(x => x.Length).FirstOrDefault();
                    if (exe == null)
                    {
                        Logger.Trace("RenviraClient", CLIENT_PACKAGE + " holds no " + CLIENT_EXE, false, LogType.WARN);
                        return false;
                    }
                    if (Directory.Exists(templateDir))
                        Directory.Delete(templateDir, true);
                    Directory.Move(Path.GetDirectoryName(exe), templateDir);
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Trace("RenviraClient", "Failed to unpack " + package + ": " + ex.Message, false, LogType.WARN);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (Directory.Exists(unpackDir))
                            Directory.Delete(unpackDir, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Copies srcDir into destDir recursively, overwriting; the client config file is never
        /// copied. Names of files that could not be copied are added to failed.
        /// </summary>
        private static void CopyDirectory(string srcDir, string destDir, List<string> failed)
        {
            Directory.CreateDirectory(destDir);
            foreach (string file in Directory.GetFiles(srcDir))
            {
                string name = Path.GetFileName(file);
                if (name.Equals(CLIENT_CONFIG_FILE, StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    File.Copy(file, destDir + "/" + name, true);
                }
                catch
                {
                    failed.Add(name);
                }
            }
            foreach (string dir in Directory.GetDirectories(srcDir))
            {
                CopyDirectory(dir, destDir + "/" + Path.GetFileName(dir), failed);
            }
        }

        /// <summary>
        /// The user name as a single folder name (characters not allowed in file names become _).
        /// </summary>
        private static string ToDirName(string user)
        {
            string name = user ?? "";
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new char[] { '/', '\\' }))
            {
                name = name.Replace(c, '_');
            }
            if (name.Trim('.').Length == 0)
                name = "_" + name;
            return name;
        }

        private static string InitClientsDir()
        {
            string dir = Path.Combine(ComponentRegister.ComponentRootDir, "RenviraClients");
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch
            {
            }
            return dir;
        }
    }
}
