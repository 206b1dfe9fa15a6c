using System;
using System.IO;

namespace BelsaRix.Modules.FileIO
{
    /// <summary>
    /// Turns images posted as base64 (data URLs from the browser) into files under
    /// RENVIRA_FILES/Images and back.
    /// </summary>
    public class ImageBuilder
    {
        private const string IMAGE_DIR = "Images";

        /// <summary>
        /// Saves the image as RENVIRA_FILES/Images/&lt;owner&gt;_&lt;type&gt;.&lt;ext&gt; (replacing the
        /// owner's older image of that type) and returns that path relative to the web root, e.g.
        /// "RENVIRA_FILES/Images/5f..._LOGO.png"; null when the text is not a PNG, JPEG, GIF or BMP
        /// image.
        /// </summary>
        public string Base64String2Image(string base64, string ownerId, ImageType type)
        {
            if (base64 == null || base64.Trim().Length == 0 || ownerId == null || ownerId.Trim().Length == 0)
                return null;
            string data = base64.Trim();
            // A data URL ("data:image/png;base64,....") carries the image after the comma.
            int comma = data.IndexOf(',');
            if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
                data = data.Substring(comma + 1);
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                return null;
            }
            string ext = GetExtension(bytes);
            if (ext == null)
                return null;

            FileModel fileModel = new FileModel(null, IMAGE_DIR);
            string name = FileModel.StrNameEscaping(ownerId.Trim()) + "_" + type;
            foreach (string old in Directory.GetFiles(fileModel.CurrentDir, name + ".*"))
                File.Delete(old);
            File.WriteAllBytes(fileModel.CurrentDir + "/" + name + ext, bytes);
            return FileModel.FILES_DIR + "/" + IMAGE_DIR + "/" + name + ext;
        }

        /// <summary>
        /// The stored image as a data URL for an &lt;img&gt; tag; null when there is no such file.
        /// </summary>
        public string Image2Base64String(string imagePath)
        {
            if (imagePath == null || imagePath.Trim().Length == 0)
                return null;
            FileModel root = new FileModel(null, null);
            // Paths are kept relative to the web root (the parent of RENVIRA_FILES); a path that
            // leads out of RENVIRA_FILES is refused.
            string filesDir = Path.GetFullPath(root.CurrentDir);
            string file = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(filesDir), imagePath.Trim().TrimStart('/', '\\')));
            if (!file.StartsWith(filesDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                return null;
            byte[] bytes = File.ReadAllBytes(file);
            string ext = GetExtension(bytes);
            if (ext == null)
                return null;
            return "data:image/" + (ext == ".jpg" ? "jpeg" : ext.Substring(1)) + ";base64," + Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// The file extension for the image format found in the leading bytes; null for anything
        /// else.
        /// </summary>
        private static string GetExtension(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4)
                return null;
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return ".png";
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return ".jpg";
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38)
                return ".gif";
            if (bytes[0] == 0x42 && bytes[1] == 0x4D)
                return ".bmp";
            return null;
        }
    }
}
