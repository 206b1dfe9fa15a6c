using System;
using System.IO;
using System.Web;
using System.Web.Mvc;
using BelsaRix.Filters;
using BelsaRix.Modules.CardManagement;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Log;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// Files exchanged with devices, no sign-in: a device's uploads for a TR-069 Upload (the query
    /// is the request id the upload was queued with) and downloads of firmware and other files
    /// under the web root.
    /// </summary>
    [Initialize]
    public class FileController : Controller
    {
        /// <summary>
        /// A door unit's access log (Upload "3 doorPhonelog").
        /// </summary>
        public void FreeUploadEgsLog()
        {
            new EgsLogKeeper(Request.Url.Query.TrimStart('?')).Arrange(ReadUpload());
        }

        /// <summary>
        /// A door unit's card list (Upload "4 Vendor access list File").
        /// </summary>
        public void FreeUploadCards()
        {
            new CardsKeeper(Request.Url.Query.TrimStart('?')).Arrange(ReadUpload());
        }

        /// <summary>
        /// A file under the web root, e.g. firmware named in a Download, as ?file=path.
        /// </summary>
        public ActionResult Get(string file)
        {
            string root = Path.GetFullPath(HttpRuntime.AppDomainAppPath);
            string path = file == null ? null : Path.GetFullPath(Path.Combine(root, file.TrimStart('/', '\\')));
            if (path == null || !path.StartsWith(root.TrimEnd('/') + "/") || !System.IO.File.Exists(path))
                return HttpNotFound();
            return File(path, FileUtil.GetMimeType(Path.GetExtension(path)), Path.GetFileName(path));
        }

        /// <summary>
        /// The uploaded text: a form's first file, else the request body (HTTP PUT).
        /// </summary>
        private string ReadUpload()
        {
            Stream stream = Request.Files.Count > 0 ? Request.Files[0].InputStream : Request.InputStream;
            using (StreamReader reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
