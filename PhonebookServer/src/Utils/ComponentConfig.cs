using System;
using System.IO;
using System.Xml;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// The settings the web app writes before it starts the program: ComponentConfig.xml in the
    /// program's folder (or the working folder), a list of PhonebookConfig entries of which the
    /// first counts: PipeName, ServerAddress, Port, AuthName, AuthPwd (its Enable is the web
    /// app's own and is not read here).
    /// </summary>
    public class ComponentConfig
    {
        public const string CONFIG_FILE = "ComponentConfig.xml";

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
                XmlDocument doc = XmlUtils.Load(file);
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
                config.PipeName = XmlUtils.ChildText(entry, "PipeName");
                config.ServerAddress = XmlUtils.ChildText(entry, "ServerAddress");
                int port = 0;
                int.TryParse(XmlUtils.ChildText(entry, "Port"), out port);
                config.Port = port;
                config.AuthName = XmlUtils.ChildText(entry, "AuthName");
                config.AuthPwd = XmlUtils.ChildText(entry, "AuthPwd");
                return config;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("PhonebookServer: cannot read " + file + ": " + ex.Message);
                return null;
            }
        }
    }
}
