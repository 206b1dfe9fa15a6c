using System;
using System.IO;
using System.Xml;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// The settings the web app writes before it starts the program: ComponentConfig.xml in the
    /// program's folder (or the working folder), a list of PhonebookConfig entries of which the
    /// first counts: Enable, PipeName, ServerAddress, Port, AuthName, AuthPwd.
    /// </summary>
    public class ComponentConfig
    {
        public const string CONFIG_FILE = "ComponentConfig.xml";

        public bool Enable { get; set; }

        public string PipeName { get; set; }

        public string ServerAddress { get; set; }

        public int Port { get; set; }

        public string AuthName { get; set; }

        public string AuthPwd { get; set; }

        /// <summary>
        /// The config beside the program, else in the working folder; null when there is none or
        /// it cannot be read.
        /// </summary>
        public static ComponentConfig Read()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILE);
            if (!File.Exists(file))
                file = Path.Combine(Directory.GetCurrentDirectory(), CONFIG_FILE);
            if (!File.Exists(file))
                return null;
            return Read(file);
        }

        public static ComponentConfig Read(string file)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;
                using (XmlReader reader = XmlReader.Create(file, settings))
                {
                    doc.Load(reader);
                }
                XmlElement entry = null;
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    entry = node as XmlElement;
                    if (entry != null)
                        break;
                }
                if (entry == null)
                    return null;
                ComponentConfig config = new ComponentConfig();
                config.Enable = string.Equals(Text(entry, "Enable"), "true", StringComparison.OrdinalIgnoreCase);
                config.PipeName = Text(entry, "PipeName");
                config.ServerAddress = Text(entry, "ServerAddress");
                int port = 0;
                int.TryParse(Text(entry, "Port"), out port);
                config.Port = port;
                config.AuthName = Text(entry, "AuthName");
                config.AuthPwd = Text(entry, "AuthPwd");
                return config;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PhonebookServer: cannot read " + file + ": " + ex.Message);
                return null;
            }
        }

        private static string Text(XmlElement entry, string name)
        {
            XmlNode node = entry.SelectSingleNode(name);
            if (node == null)
                return null;
            string text = node.InnerText.Trim();
            return text.Length == 0 ? null : text;
        }
    }
}
