using System;
using System.Collections.Generic;
using System.Configuration;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// The program's settings in the appSettings of its .exe.config (App.config): DB_NAME,
    /// DB_VER, CREATE_TIME, DB_PATH, DB_INITED. A key missing from the file reads as its default.
    /// </summary>
    public class ConfigUtil
    {
        private static readonly object _lock = new object();

        private static readonly Dictionary<string, string> DEFAULTS = new Dictionary<string, string>
        {
            { "DB_NAME", "phonebook.db" },
            { "DB_VER", "0" },
            { "CREATE_TIME", "" },
            // Folder of the database inside the program's folder, between separators.
            { "DB_PATH", "/" },
            { "DB_INITED", "false" },
        };

        public static string GetAppConfig(string key)
        {
            lock (_lock)
            {
                string value = null;
                try
                {
                    Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    KeyValueConfigurationElement element = config.AppSettings.Settings[key];
                    if (element != null)
                        value = element.Value;
                }
                catch (ConfigurationErrorsException)
                {
                }
                if (value == null && DEFAULTS.ContainsKey(key))
                    value = DEFAULTS[key];
                return value;
            }
        }

        /// <summary>
        /// Writes the key into the .exe.config (adding it when missing).
        /// </summary>
        public static void SetAppConfig(string key, string value)
        {
            lock (_lock)
            {
                Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (config.AppSettings.Settings[key] == null)
                    config.AppSettings.Settings.Add(key, value);
                else
                    config.AppSettings.Settings[key].Value = value;
                config.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
            }
        }
    }
}
