// Stands in for the mongod server process: each collection is one file of concatenated BSON
// documents, <root>/<server url>/<database>/<collection>.bson, where root is $MONGO_STANDIN_ROOT or
// <temp>/mongo-standin. Every read and write holds an in-process lock (one object per file) and a
// cross-process lock (a byte-range lock on <collection>.lock, retried while another process holds
// it), so the web app and the other programs on the same URL see each other's writes at once.
// Inserts append to the file; other writes rewrite it (a temporary file, then File.Replace).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;

namespace MongoDB.Driver
{
    internal sealed class Store
    {
        private static readonly Dictionary<string, Store> Stores = new Dictionary<string, Store>(StringComparer.Ordinal);
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(60);

        private readonly string _dir, _dataPath, _lockPath;
        private readonly object _gate = new object();
        // Last content read or written, never changed in place (writers build a new list and clone
        // documents they change), so readers may use it after the lock is released. It is reused
        // while the change counter in the lock file and the data file's length and time are the same.
        private List<BsonDocument> _docs;
        private long _version = -1, _length = -1;
        private DateTime _time;
        // Whether the file ends in a document cut short by an interrupted append: the next write
        // then rewrites the whole file rather than appending after it.
        private bool _cutShort;

        private Store(string dir, string name)
        {
            _dir = Path.GetFullPath(dir);
            _dataPath = Path.Combine(_dir, name + ".bson");
            _lockPath = Path.Combine(_dir, name + ".lock");
        }

        internal static string Root
        {
            get
            {
                var root = Environment.GetEnvironmentVariable("MONGO_STANDIN_ROOT");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "mongo-standin") : root;
            }
        }

        /// <summary>Makes a name safe as one path segment: "mongodb://127.0.0.1:27017" gives "mongodb___127.0.0.1_27017".</summary>
        internal static string Safe(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name can't be empty.");
            var sb = new StringBuilder(name.Length);
            foreach (var c in name) sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
            return sb.ToString();
        }

        internal static Store For(string dir, string collection)
        {
            var key = Path.GetFullPath(Path.Combine(dir, Safe(collection)));
            lock (Stores)
            {
                Store s;
                if (!Stores.TryGetValue(key, out s)) Stores[key] = s = new Store(dir, Safe(collection));
                return s;
            }
        }

        /// <summary>The collection's documents as they are now; the list must not be changed.</summary>
        internal List<BsonDocument> Read()
        {
            return Locked(fs => Load(fs));
        }

        /// <summary>
        /// Runs change on the current documents under the lock; change returns the new list to store
        /// (a new list, not the one given) or null when nothing changed.
        /// </summary>
        internal void Modify(Func<List<BsonDocument>, List<BsonDocument>> change)
        {
            Locked(fs =>
            {
                var next = change(Load(fs));
                if (next != null) Save(fs, next);
                return next;
            });
        }

        /// <summary>
        /// Appends documents to the file (cheaper than rewriting it) after check has accepted
        /// them against the current documents.
        /// </summary>
        internal void Append(List<BsonDocument> added, Action<List<BsonDocument>> check)
        {
            Locked(lockFile =>
            {
                var current = Load(lockFile);
                check(current);
                var next = new List<BsonDocument>(current);
                next.AddRange(added);
                if (_cutShort)
                {
                    Save(lockFile, next);
                    return next;
                }
                using (var fs = new FileStream(_dataPath, FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    foreach (var d in added)
                    {
                        var b = d.ToBson();
                        fs.Write(b, 0, b.Length);
                    }
                    fs.Flush();
                }
                Changed(lockFile, next);
                return next;
            });
        }

        private TResult Locked<TResult>(Func<FileStream, TResult> body)
        {
            lock (_gate)
            {
                Directory.CreateDirectory(_dir);
                using (var fs = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
                {
                    var deadline = DateTime.UtcNow + LockTimeout;
                    for (var attempt = 0; ; attempt++)
                    {
                        try { fs.Lock(0, 1); break; }
                        catch (IOException)
                        {
                            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for the lock on " + _lockPath);
                            Thread.Sleep(Math.Min(1 + attempt, 20));
                        }
                    }
                    try
                    {
                        return body(fs);
                    }
                    catch
                    {
                        _docs = null; // content unknown after a failed write: read it again next time
                        throw;
                    }
                    finally
                    {
                        try { fs.Unlock(0, 1); } catch (IOException) { }
                    }
                }
            }
        }

        private static long ReadVersion(FileStream fs)
        {
            if (fs.Length < 8) return 0;
            var b = new byte[8];
            fs.Position = 0;
            for (var n = 0; n < 8;) n += fs.Read(b, n, 8 - n);
            return BitConverter.ToInt64(b, 0);
        }

        private List<BsonDocument> Load(FileStream lockFile)
        {
            var version = ReadVersion(lockFile);
            var info = new FileInfo(_dataPath);
            var length = info.Exists ? info.Length : -1;
            var time = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            if (_docs != null && version == _version && length == _length && time == _time) return _docs;

            var docs = new List<BsonDocument>();
            _cutShort = false;
            if (info.Exists)
            {
                var bytes = File.ReadAllBytes(_dataPath);
                for (var offset = 0; offset < bytes.Length;)
                {
                    var size = bytes.Length - offset >= 4 ? BitConverter.ToInt32(bytes, offset) : int.MaxValue;
                    if (size > bytes.Length - offset)
                    {
                        _cutShort = true; // left out: only an interrupted append writes a short last document
                        break;
                    }
                    if (size < 5)
                        throw new InvalidDataException("Damaged collection file " + _dataPath + " at byte " + offset);
                    using (var ms = new MemoryStream(bytes, offset, size, false))
                        docs.Add(BsonSerializer.Deserialize<BsonDocument>(ms));
                    offset += size;
                }
            }
            // The length and time from before the read: a change made after it is seen by the next Load.
            Remember(docs, version, length, time);
            return docs;
        }

        private void Save(FileStream lockFile, List<BsonDocument> docs)
        {
            var tmp = _dataPath + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                foreach (var d in docs)
                {
                    var b = d.ToBson();
                    fs.Write(b, 0, b.Length);
                }
                fs.Flush();
            }
            if (File.Exists(_dataPath)) File.Replace(tmp, _dataPath, null, true);
            else File.Move(tmp, _dataPath);
            _cutShort = false;
            Changed(lockFile, docs);
        }

        /// <summary>
        /// Counts a change in the lock file, so every process knows to read the file again. Only
        /// called after Load in the same Locked call: _version is what Load read from the lock file
        /// under this lock hold, so it is the file's count still.
        /// </summary>
        private void Changed(FileStream lockFile, List<BsonDocument> docs)
        {
            var version = _version + 1;
            lockFile.Position = 0;
            lockFile.Write(BitConverter.GetBytes(version), 0, 8);
            lockFile.Flush();
            var info = new FileInfo(_dataPath);
            Remember(docs, version, info.Exists ? info.Length : -1, info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue);
        }

        private void Remember(List<BsonDocument> docs, long version, long length, DateTime time)
        {
            _docs = docs;
            _version = version;
            _length = length;
            _time = time;
        }
    }

    /// <summary>
    /// Bson settings of the stand-in. Stored documents may hold fields the entity class lacks (an
    /// Update.Set of a new field, or data written by another version), which Bson's class map
    /// serializer rejects by default; the stand-in registers IgnoreExtraElementsConvention(true)
    /// for all classes once, before it looks up or builds any class map itself.
    /// </summary>
    internal static class StandIn
    {
        static StandIn()
        {
            var pack = new ConventionPack { new IgnoreExtraElementsConvention(true) };
            ConventionRegistry.Register("MongoDB.Driver stand-in: ignore extra elements", pack, t => true);
        }

        internal static void Init() { }
    }
}
