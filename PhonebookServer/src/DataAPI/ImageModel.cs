/*
 * Saves and loads contact images as PNG files named from a contact id and an ImageType name,
 * passing the file work and a fixed 50 by 50 size to ImageUtils.
 */
using PhonebookServer.Database;
using PhonebookServer.Utils;
using System.Drawing;

namespace PhonebookServer.DataAPI
{
    public class ImageModel
    {
        private const string PICTURE_FORMAT = ".png";

        private ImageUtils _imageUtils = null;

        private Size _size;

        public ImageModel()
        {
            _imageUtils = new ImageUtils();
            _size = new Size(50,50);
        }

        public bool SetImage(int cid, int type, string base64Image)
        {
            // The int is cast to ImageType so that it prints as the enum member name. For example,
            // cid 12 with Photo's value gives "12_Photo.png", the same name GetPhoto reads; a
            // value with no named member prints as its number.
            string fileName = string.Format("{0}_{1}{2}", cid, (ImageType)type, PICTURE_FORMAT);
            return _imageUtils.Base64String2Image(fileName, base64Image, _size);
        }

        public string GetPhoto(int cid)
        {
            string fileName = string.Format("{0}_{1}{2}", cid, ImageType.Photo, PICTURE_FORMAT);
            return _imageUtils.Image2Base64String(fileName, _size);
        }

        public string GetCapture(int cid)
        {
            string fileName = string.Format("{0}_{1}{2}", cid, ImageType.Capture, PICTURE_FORMAT);
            return _imageUtils.Image2Base64String(fileName, _size);
        }
    }
}
