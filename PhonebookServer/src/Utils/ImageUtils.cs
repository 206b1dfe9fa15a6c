using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace PhonebookServer.Utils
{
    /// <summary>
    /// Contact pictures: PNG files in the Images folder beside the program, read and written as
    /// base64.
    /// </summary>
    public class ImageUtils
    {
        private const string IMAGE_DIR = "Images";

        public static string ImageDir
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IMAGE_DIR); }
        }

        /// <summary>
        /// Decodes the base64 picture (a "data:image/...;base64," prefix is allowed), scales it to
        /// size and stores it as PNG under fileName; false when it is no picture.
        /// </summary>
        public bool Base64String2Image(string fileName, string base64Image, Size size)
        {
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(base64Image))
                return false;
            string data = base64Image.Trim();
            int comma = data.IndexOf(',');
            if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
                data = data.Substring(comma + 1);
            try
            {
                byte[] bytes = Convert.FromBase64String(data);
                using (MemoryStream ms = new MemoryStream(bytes))
                using (Image source = Image.FromStream(ms))
                using (Bitmap scaled = Scale(source, size))
                {
                    Directory.CreateDirectory(ImageDir);
                    scaled.Save(Path.Combine(ImageDir, Path.GetFileName(fileName)), ImageFormat.Png);
                }
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                // not a picture Image.FromStream can read
                return false;
            }
        }

        /// <summary>
        /// The stored picture at size, PNG in base64; null when there is none.
        /// </summary>
        public string Image2Base64String(string fileName, Size size)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            string file = Path.Combine(ImageDir, Path.GetFileName(fileName));
            if (!File.Exists(file))
                return null;
            try
            {
                using (MemoryStream input = new MemoryStream(File.ReadAllBytes(file)))
                using (Image source = Image.FromStream(input))
                using (Bitmap scaled = Scale(source, size))
                using (MemoryStream output = new MemoryStream())
                {
                    scaled.Save(output, ImageFormat.Png);
                    return Convert.ToBase64String(output.ToArray());
                }
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static Bitmap Scale(Image source, Size size)
        {
            Bitmap bmp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(source, 0, 0, size.Width, size.Height);
            }
            return bmp;
        }
    }
}
