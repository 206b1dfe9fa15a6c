using System;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace BelsaRix.Modules.FileIO
{
    /// <summary>
    /// Zip packing and unpacking with SharpZipLib. Entry names always use '/', and on
    /// extraction both '/' and '\' in a name are taken as folder separators, so packages made
    /// on Windows unpack into their folders here too.
    /// </summary>
    public class ZipHelper
    {
        private const int BUFFER_SIZE = 4096;

        /// <summary>
        /// Extracts zipFile into zipedFolder (created if missing). Entries that would land
        /// outside the folder (through "..") are skipped. False when the file is missing or the
        /// archive cannot be read; files written before a failure stay.
        /// </summary>
        public bool UnZip(string zipFile, string zipedFolder, string password)
        {
            if (zipFile == null || zipedFolder == null || !File.Exists(zipFile))
                return false;
            try
            {
                string baseFolder = Path.GetFullPath(zipedFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                Directory.CreateDirectory(baseFolder);
                using (ZipInputStream zipStream = new ZipInputStream(File.OpenRead(zipFile)))
                {
                    if (!string.IsNullOrEmpty(password))
                        zipStream.Password = password;
                    byte[] buffer = new byte[BUFFER_SIZE];
                    ZipEntry entry;
                    while ((entry = zipStream.GetNextEntry()) != null)
                    {
                        string name = entry.Name?.Replace('\\', '/');
                        if (string.IsNullOrEmpty(name))
                            continue;
                        string[] parts = name.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 0)
                            continue;
                        string target = Path.GetFullPath(Path.Combine(baseFolder, Path.Combine(parts)));
                        if (!target.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (entry.IsDirectory || name.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (FileStream output = File.Create(target))
                        {
                            StreamUtils.Copy(zipStream, output, buffer);
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one file to the archive as "parentEntry/file name" (just the file name when
        /// parentEntry is empty).
        /// </summary>
        public void CompressFile(ZipOutputStream zipStream, FileInfo file, string parentEntry)
        {
            if (zipStream == null || file == null || !file.Exists)
                return;
            ZipEntry entry = new ZipEntry(ZipEntry.CleanName(JoinEntry(parentEntry, file.Name)));
            entry.DateTime = file.LastWriteTime;
            entry.Size = file.Length;
            zipStream.PutNextEntry(entry);
            using (FileStream input = file.OpenRead())
            {
                StreamUtils.Copy(input, zipStream, new byte[BUFFER_SIZE]);
            }
            zipStream.CloseEntry();
        }

        /// <summary>
        /// Adds a folder and everything below it under the entry path folderEntry (e.g. the
        /// folder's own name); an empty folder is kept as a folder entry.
        /// </summary>
        public void CompressFolder(ZipOutputStream zipStream, DirectoryInfo folder, string folderEntry)
        {
            if (zipStream == null || folder == null || !folder.Exists)
                return;
            FileInfo[] files = folder.GetFiles();
            DirectoryInfo[] subFolders = folder.GetDirectories();
            if (files.Length == 0 && subFolders.Length == 0 && !string.IsNullOrEmpty(folderEntry))
            {
                zipStream.PutNextEntry(new ZipEntry(ZipEntry.CleanName(folderEntry) + "/"));
                zipStream.CloseEntry();
                return;
            }
            foreach (FileInfo file in files)
            {
                CompressFile(zipStream, file, folderEntry);
            }
            foreach (DirectoryInfo sub in subFolders)
            {
                CompressFolder(zipStream, sub, JoinEntry(folderEntry, sub.Name));
            }
        }

        /// <summary>
        /// Unpacks a server data package (made by TransferHelper.CompressServerData) into
        /// destDir, ready to be moved into the site by the upgrade.
        /// </summary>
        public bool ExtractServerData(string zipFile, string destDir)
        {
            return UnZip(zipFile, destDir, null);
        }

        private static string JoinEntry(string parentEntry, string name)
        {
            if (string.IsNullOrEmpty(parentEntry))
                return name;
            return parentEntry.Replace('\\', '/').TrimEnd('/') + "/" + name;
        }
    }
}
