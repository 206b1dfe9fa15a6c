// Part of the RecordServer stand-in (see Program.cs): stands in for the maker's RecordServer.exe.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RecordServer
{
    /// <summary>
    /// The recordings: audio files under Records/&lt;MAC&gt;/ in the program's folder. Each file
    /// gets an id the first time it is seen, kept in Records/ids.txt ("id TAB path" lines), so that
    /// ids stay valid between listing and deleting.
    /// </summary>
    public static class AudioStore
    {
        private static readonly object _lock = new object();

        private static readonly string[] AUDIO_EXT = { ".wav", ".mp3", ".amr", ".ogg", ".m4a", ".aac", ".pcm", ".g711", ".g729" };

        // 20240131235959_IN_1001_13800000000.wav
        private static readonly Regex NAME = new Regex(@"^(\d{14})_(IN|OUT)_([^_]*)_([^_]*)$", RegexOptions.IgnoreCase);

        public static string BaseDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public static string RecordsDir
        {
            get { return Path.Combine(BaseDir, "Records"); }
        }

        private static string IndexFile
        {
            get { return Path.Combine(RecordsDir, "ids.txt"); }
        }

        /// <summary>
        /// Every recording, newest first.
        /// </summary>
        public static List<AudioInfo> List()
        {
            lock (_lock)
            {
                Dictionary<string, int> ids = Index();
                List<AudioInfo> list = new List<AudioInfo>();
                foreach (KeyValuePair<string, int> item in ids)
                {
                    list.Add(Describe(item.Key, item.Value));
                }
                return list.OrderByDescending(x => x.CreateTime, StringComparer.Ordinal).ThenByDescending(x => x.Id).ToList();
            }
        }

        /// <summary>
        /// Deletes the files with these ids; the number deleted.
        /// </summary>
        public static int Delete(ICollection<int> idSet)
        {
            lock (_lock)
            {
                Dictionary<string, int> ids = Index();
                int deleted = 0;
                foreach (KeyValuePair<string, int> item in ids.Where(x => idSet.Contains(x.Value)).ToList())
                {
                    File.Delete(Path.Combine(BaseDir, item.Key));
                    ids.Remove(item.Key);
                    deleted++;
                }
                if (deleted > 0)
                    Save(ids);
                return deleted;
            }
        }

        /// <summary>
        /// Relative path -> id of the audio files there now; new files get the next ids and
        /// files gone lose theirs.
        /// </summary>
        private static Dictionary<string, int> Index()
        {
            Dictionary<string, int> known = new Dictionary<string, int>(StringComparer.Ordinal);
            if (File.Exists(IndexFile))
            {
                foreach (string line in File.ReadAllLines(IndexFile))
                {
                    string[] parts = line.Split('\t');
                    int id;
                    if (parts.Length == 2 && int.TryParse(parts[0], out id))
                        known[parts[1]] = id;
                }
            }
            int next = known.Count == 0 ? 1 : known.Values.Max() + 1;
            Dictionary<string, int> current = new Dictionary<string, int>(StringComparer.Ordinal);
            bool changed = false;
            if (Directory.Exists(RecordsDir))
            {
                foreach (string dir in Directory.GetDirectories(RecordsDir).OrderBy(x => x, StringComparer.Ordinal))
                {
                    foreach (string file in Directory.GetFiles(dir).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        if (!AUDIO_EXT.Contains(Path.GetExtension(file).ToLowerInvariant()))
                            continue;
                        string rel = "Records/" + Path.GetFileName(dir) + "/" + Path.GetFileName(file);
                        int id;
                        if (!known.TryGetValue(rel, out id))
                        {
                            id = next++;
                            changed = true;
                        }
                        current[rel] = id;
                    }
                }
            }
            if (changed || current.Count != known.Count)
                Save(current);
            return current;
        }

        private static void Save(Dictionary<string, int> ids)
        {
            Directory.CreateDirectory(RecordsDir);
            File.WriteAllLines(IndexFile, ids.OrderBy(x => x.Value).Select(x => x.Value + "\t" + x.Key).ToArray());
        }

        private static AudioInfo Describe(string rel, int id)
        {
            string file = Path.Combine(BaseDir, rel);
            FileInfo fi = new FileInfo(file);
            string name = Path.GetFileNameWithoutExtension(file);
            AudioInfo info = new AudioInfo();
            info.Id = id;
            info.Path = rel;
            info.Size = FormatSize(fi.Exists ? fi.Length : 0);
            info.Owner = Path.GetFileName(Path.GetDirectoryName(file));
            info.AudioID = name;
            info.RemoteName = string.Empty;
            info.LocalName = string.Empty;
            Match m = NAME.Match(name);
            DateTime time;
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                info.CreateTime = time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                info.Dir = m.Groups[2].Value.ToUpperInvariant();
                info.LocalNumber = m.Groups[3].Value;
                info.RemoteNumber = m.Groups[4].Value;
            }
            else
            {
                info.CreateTime = (fi.Exists ? fi.LastWriteTime : DateTime.MinValue).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                info.Dir = string.Empty;
                info.LocalNumber = string.Empty;
                info.RemoteNumber = string.Empty;
            }
            return info;
        }

        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
                return (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1024)
                return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            return bytes + " B";
        }
    }
}
