using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using MiraLin.Entity;
using MongoDB.Bson;
using Newtonsoft.Json;

namespace BelsaRix.Modules.FileIO
{
    /// <summary>
    /// Small file helpers: delete, rename, download content types, and JSON for stored entities.
    /// </summary>
    public static class FileUtil
    {
        private const string DEFAULT_MIME = "application/octet-stream";

        private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".xls", "application/vnd.ms-excel" },
            { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { ".csv", "text/csv" },
            { ".txt", "text/plain" },
            { ".log", "text/plain" },
            { ".cfg", "text/plain" },
            { ".xml", "text/xml" },
            { ".json", "application/json" },
            { ".zip", "application/zip" },
            { ".rar", "application/x-rar-compressed" },
            { ".gz", "application/gzip" },
            { ".tar", "application/x-tar" },
            { ".bin", DEFAULT_MIME },
            { ".rom", DEFAULT_MIME },
            { ".lic", DEFAULT_MIME },
            { ".wav", "audio/wav" },
            { ".mp3", "audio/mpeg" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".bmp", "image/bmp" },
            { ".pdf", "application/pdf" }
        };

        /// <summary>
        /// Deletes the file if it exists; true when it is gone afterwards.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            if (path == null || path.Trim().Length == 0)
                return false;
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                return !File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Moves srcPath to destPath, replacing a file already there. False when the source is
        /// missing or the move fails.
        /// </summary>
        public static bool RenameFile(string srcPath, string destPath)
        {
            if (srcPath == null || destPath == null || !File.Exists(srcPath))
                return false;
            try
            {
                string dir = Path.GetDirectoryName(destPath);
                if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                if (File.Exists(destPath))
                    File.Delete(destPath);
                File.Move(srcPath, destPath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Content type for a file extension (".xls" or "xls"); unknown ones are sent as
        /// application/octet-stream.
        /// </summary>
        public static string GetMimeType(string extension)
        {
            if (extension == null || extension.Trim().Length == 0)
                return DEFAULT_MIME;
            extension = extension.Trim();
            if (!extension.StartsWith("."))
                extension = "." + extension;
            string mime;
            if (MimeTypes.TryGetValue(extension, out mime))
                return mime;
            try
            {
                mime = MimeMapping.GetMimeMapping("file" + extension);
            }
            catch
            {
                mime = null;
            }
            return string.IsNullOrEmpty(mime) ? DEFAULT_MIME : mime;
        }

        /// <summary>
        /// JSON array of the entities with each ObjectId written as its 24-character hex text
        /// (the form the pages send back as ids).
        /// </summary>
        public static string MongoEntitySerialize<T>(List<T> entities) where T : MongoEntity
        {
            return JsonConvert.SerializeObject(entities ?? new List<T>(), new ObjectIdConverter());
        }

        private class ObjectIdConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(ObjectId) || objectType == typeof(ObjectId?);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null)
                    writer.WriteNull();
                else
                    writer.WriteValue(value.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                string text = reader.Value as string;
                ObjectId id;
                if (text != null && ObjectId.TryParse(text, out id))
                    return id;
                return objectType == typeof(ObjectId) ? (object)ObjectId.Empty : null;
            }
        }
    }
}
