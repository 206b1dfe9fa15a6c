/*
 * Extracts a zip archive into a folder with SharpZipLib's ZipInputStream, reading entries one by
 * one and copying each file's bytes in 2048-byte blocks. Any exception stops extraction and
 * returns false, and files already written stay in place. The finally block closes the streams.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace RenviraUpdater.Utils
{
    public class ZipHelper
    {
        /// <summary>
        /// 解压Zip文件
        /// </summary>
        /// <param name="zipFile">需解压Zip文件的绝对路径</param>
        /// <param name="zipedFolder">解压到指定目录的绝对路径</param>
        /// <param name="password">解压密码</param>
        /// <returns>解压结果</returns>
        public bool UnZip(string zipFile, string zipedFolder, string password)
        {
            bool result = true;
            FileStream fileStream = null;
            ZipInputStream zipStream = null;
            ZipEntry ent = null;
            if (!File.Exists(zipFile))
            {
                return false;
            }
            if (!Directory.Exists(zipedFolder))
            {
                Directory.CreateDirectory(zipedFolder);
            }
            try
            {
                // The full extraction path with one trailing separator, used below to reject
                // entries that would land outside it.
                string baseFolder = Path.GetFullPath(zipedFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                zipStream = new ZipInputStream(File.OpenRead(zipFile));
                if (!string.IsNullOrEmpty(password))
                {
                    zipStream.Password = password;
                }
                while ((ent = zipStream.GetNextEntry()) != null)
                {
                    if (!string.IsNullOrEmpty(ent.Name))
                    {
                        // Each entry name is joined to the folder, has '/' turned into '\' and is
                        // resolved; a name such as ..\x.txt resolves outside baseFolder and is
                        // skipped.
                        string fileName = Path.Combine(zipedFolder, ent.Name);
                        fileName = fileName.Replace('/', '\\');
                        string fullPath = Path.GetFullPath(fileName);
                        if (!fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Names ending in a backslash are directory entries and only create the
                        // folder.
                        if (fileName.EndsWith("\\"))
                        {
                            Directory.CreateDirectory(fileName);
                            continue;
                        }
                        // File.Create needs the entry's folder to exist already: either its
                        // directory entry came earlier or the file sits at the top level.
                        // Otherwise the exception ends extraction with false.
                        fileStream = File.Create(fileName);
                        int size = 2048;
                        byte[] data = new byte[size];
                        while (true)
                        {
                            // Read returns 0 at the end of the current entry, which ends this copy
                            // loop.
                            size = zipStream.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                fileStream.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }
                        fileStream.Dispose();
                        fileStream.Close();
                    }
                }
            }
            catch
            {
                result = false;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                    fileStream.Close();
                }
                if (zipStream != null)
                {
                    zipStream.Dispose();
                    zipStream.Close();
                }
                if (ent != null)
                {
                    ent = null;
                }
                GC.Collect();
                GC.Collect(1);
            }
            return result;
        }
    }
}
