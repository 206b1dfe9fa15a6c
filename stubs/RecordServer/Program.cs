// Stand-in for RecordServer.exe, the maker's call-recording server (not in the repo), which the
// web app mounts as a component (ExtKits/RecordServer) and drives over the named pipe
// RENVIRA_RecordServer. Only that pipe side is here, for the calls the web app makes
// (MountManagement/RecordServer/RecordManager.cs): AudioInfoHandler.GetAudiosByPage,
// GetDeviceMacByPage, CountAudio4Device, DeleteAudios, and Power.CheckOnline / ShutDown. It takes
// no recordings from phones: the recordings are the audio files under Records/<device MAC>/ in
// its folder, named <yyyyMMddHHmmss>_<IN|OUT>_<local number>_<remote number>.<ext> (other names
// are listed too, timed by the file). Each file keeps the id it was first listed with
// (Records/ids.txt). Like the real one it is started without arguments in its folder and reads
// PipeName from ComponentConfig.xml there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;

namespace RecordServer
{
    public static class Program
    {
        public const string DEFAULT_PIPE_NAME = "RENVIRA_RecordServer";

        public static int Main(string[] args)
        {
            string pipeName = ReadPipeName() ?? DEFAULT_PIPE_NAME;
            PipeServer server = new PipeServer(pipeName);
            try
            {
                server.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RecordServer: cannot create pipe " + pipeName + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("RecordServer: pipe " + pipeName + " ready; recordings in " + AudioStore.RecordsDir);
            // serves until Power.ShutDown ends the program
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// PipeName of the first entry of ComponentConfig.xml (beside the program, else in the
        /// working folder); null when there is none.
        /// </summary>
        private static string ReadPipeName()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ComponentConfig.xml");
            if (!File.Exists(file))
                file = Path.Combine(Directory.GetCurrentDirectory(), "ComponentConfig.xml");
            if (!File.Exists(file))
                return null;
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
                foreach (XmlNode entry in doc.DocumentElement.ChildNodes)
                {
                    XmlNode node = entry.SelectSingleNode("PipeName");
                    if (node != null && node.InnerText.Trim().Length > 0)
                        return node.InnerText.Trim();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RecordServer: cannot read " + file + ": " + ex.Message);
            }
            return null;
        }
    }
}
