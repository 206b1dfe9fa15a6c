/*
 * Moves this server's data to another server, or packs it for manual transfer, and restores a
 * system from received data or a stored backup. For an online transfer a super admin's request
 * registers a ProcessStatus, answers at once, and a background task logs into the destination,
 * closes the service, compresses and splits the data, uploads each piece, asks the destination to
 * recover, and then reopens the local service. The offline path packs and splits in the same way
 * but leaves the pieces under the application root for GetServerDataInZip to serve. On the
 * receiving side, ReceiveTransferData stores the pieces under Patch/<type>, and RecoverSystem
 * merges, extracts and applies them through Upgrade. All paths share the ProcessStatusManager
 * singleton, which GetProceedStatus reads by key, and the static
 * TransferServerAttribute.IsTransfering flag, which is set to true while the service is closed.
 */
using BelsaRix.Filters;
using BelsaRix.Maintain.Update;
using BelsaRix.Models;
using BelsaRix.Service;
using ProcessStatus = BelsaRix.Service.ProcessStatus;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using MiraLin.Entity.Account;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// A new TransferHelper is built for each controller instance, so state that must outlive one
    /// request lives only in the status manager singleton and the static IsTransfering flag.
    /// </summary>
    [Initialize]
    [Url]
    public class SystemTransferController : Controller
    {
        //版本更新的类型：在线
        const string SYSTEM_TRANSFER_ONLINE = "online";
        //版本更新的类型：离线
        const string SYSTEM_TRANSFER_OFFLINE = "offline";

        [AllowAnonymous]
        public ActionResult Upgrading()
        {
            // The key is the raw query string with "key=" removed, so "key=abc" gives "abc";
            // Replace is case-sensitive, so only the lowercase form is stripped.
            string key = Request.QueryString.ToString();
            ViewBag.ProcessStatusKey = key.Replace("key=", "");

            return View();
        }


        /// <summary>
        /// Supplies SrcSrvMark, the cookie container that carries the destination session, and the
        /// prepare, compress, split and recover steps.
        /// </summary>
        TransferHelper _transferHelper = null;

        /// <summary>
        /// The application root: archives, the Patch folder and the Backup folder are all resolved
        /// under it.
        /// </summary>
        string _rootPath = null;

        /// <summary>
        /// This is the same singleton that GetProceedStatus queries, so a status added during one
        /// request can be polled by its key from later requests.
        /// </summary>
        ProcessStatusManager _transferStatusMgr = null;


        public SystemTransferController()
        {
            _transferHelper = new TransferHelper();

            _rootPath = HttpRuntime.AppDomainAppPath.ToString();

            _transferStatusMgr = ProcessStatusManager.GetInstance();
        }

        /// <summary>
        /// 请求迁移本服务器
        /// </summary>
        [Login]
        [HttpPost]
        public void TransferServer(FormCollection formCol)
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;

            // Only super admins may start a transfer; anyone else gets the localized
            // ST_TIP_PERM_LESS text with status 500.
            if ((AccountPriority)Session["Priority"] == AccountPriority.SUPERADMIN)
            {
                //生成迁移进度的状态对象
                ProcessStatus status = new ProcessStatus(
                    _transferHelper.SrcSrvMark,
                    "Transfer_Request"
                    );

                // The status is registered under SrcSrvMark, and the serialized status in the
                // reply gives the client the key to poll.
                _transferStatusMgr.AddStatus(
                    _transferHelper.SrcSrvMark,
                    status
                    );

                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(status);
                // The reply is written before the task starts, so the request ends while the
                // transfer runs; from here on, progress is visible only through status updates.
                Response.Write(ajaxResponse.String2Json());

                //开启线程作迁移自动化执行
                Task.Run(() =>
                {
                  // Any exception in the pipeline goes to AbandonTransfer, which drops the status
                  // and reopens the service if it had been closed.
                  try
                  {
                    string url = formCol["url"];
                    string username = formCol["username"];
                    string password = formCol["password"];

                    _transferStatusMgr.UpdateStatus(status, "Transfer_Server_Check");

                    // If this first login fails, the task ends without changing anything else and
                    // the status stays at Transfer_Server_Check.
                    if (LoginDestServer(
                        url + "/zh-CN/Account/RenviraLogin",
                        username,
                        password
                        ))
                    {
                        _transferStatusMgr.UpdateStatus(status, "Transfer_Service_Close");
                        //设置迁移服务的二开过滤器为生效状态
                        TransferServerAttribute.IsTransfering = true;
                        //迁移准备工作
                        _transferHelper.TransferPrepare();
                        _transferStatusMgr.UpdateStatus(status, "Transfer_Data_Packing");
                        // The archive is named after this server's mark, for example
                        // <root>/<mark>.zip.
                        string servLogsFile = Path.Combine(_rootPath, _transferHelper.SrcSrvMark + ".zip");
                        _transferHelper.CompressServerData(servLogsFile);
                        _transferStatusMgr.UpdateStatus(status, "Transfer_Data_Packed");

                        _transferStatusMgr.UpdateStatus(status, "Transfer_Data_Uploading");
                        List<string> splitFiles = _transferHelper.SplitFile(servLogsFile);
                        bool uploaded = true;

                        foreach (var splitFile in splitFiles)
                        {
                            // A login is made before every piece, so each upload goes out with
                            // session cookies freshly placed in the shared CookieContainer that
                            // UploadFile uses; the result of this login is not checked.
                            LoginDestServer(url + "/zh-CN/Account/RenviraLogin", username, password);

                            // When one piece fails, the loop stops and the remaining pieces are
                            // not sent.
                            if (!UploadFile(url + "/zh-CN/SystemTransfer/ReceiveTransferData", splitFile))
                            {
                                //将迁移进度的状态对象移除
                                _transferStatusMgr.RemoveStatusByKey(status.Key);
                                uploaded = false;

                                break;
                            }
                        }

                        //清理已经分发的各个小块文件
                        foreach (var splitFile in splitFiles)
                        {
                            // The pieces are deleted whether the upload succeeded or not.
                            System.IO.File.Delete(splitFile);
                        }

                        // At this point IsTransfering is true, so AbandonTransfer also calls
                        // SystemRecover after the archive is deleted.
                        if (!uploaded)
                        {
                            System.IO.File.Delete(servLogsFile);
                            AbandonTransfer(status);
                            return;
                        }


                        //通知目标服务器开始升级
                        _transferStatusMgr.UpdateStatus(status, "Transfer_Inform_Upgrade");

                        // The destination's RecoverSystem with type "online" merges the pieces
                        // saved under Patch/online; it answers before its own recovery runs, so
                        // success here means the request was accepted.
                        LoginDestServer(url + "/zh-CN/Account/RenviraLogin", username, password);
                        NotifyUpgrade(url + "/zh-CN/SystemTransfer/RecoverSystem", SYSTEM_TRANSFER_ONLINE);

                        //清理本地压缩文件
                        System.IO.File.Delete(servLogsFile);


                        //恢复服务
                        _transferStatusMgr.UpdateStatus(status, "Transfer_System_Recover");
                        // Recovery runs before the flag is cleared, so the service is back before
                        // the filter stops acting.
                        _transferHelper.SystemRecover();
                        //设置迁移服务的二开过滤器为不生效状态
                        TransferServerAttribute.IsTransfering = false;


                        _transferStatusMgr.UpdateStatus(status, "Transfer_Done");
                    }
                  }
                  catch (Exception)
                  {
                    AbandonTransfer(status);
                  }
                });
            }
            else
            {
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "ST_TIP_PERM_LESS", "");
                Response.Write(ajaxResponse.String2Json());
            }
        }

        /// <summary>
        /// 请求离线迁移本服务器
        /// </summary>
        [Login]
        [HttpPost]
        public void TransferServerOffline()
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;

            // The permission rule is the same as for the online transfer: only a super admin may
            // start it.
            if ((AccountPriority)Session["Priority"] == AccountPriority.SUPERADMIN)
            {
                //生成迁移进度的状态对象
                ProcessStatus status = new ProcessStatus(
                    _transferHelper.SrcSrvMark,
                    "Transfer_Request"
                    );

                _transferStatusMgr.AddStatus(
                    _transferHelper.SrcSrvMark,
                    status
                    );

                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(status);
                Response.Write(ajaxResponse.String2Json());

                //开启线程作离线迁移自动化执行
                Task.Run(() =>
                {
                  try
                  {
                    // No destination is involved here: the service is closed only while the data
                    // is packed and split.
                    _transferStatusMgr.UpdateStatus(status, "Transfer_Service_Close");
                    //设置迁移服务的二开过滤器为生效状态
                    TransferServerAttribute.IsTransfering = true;
                    //迁移准备工作
                    _transferHelper.TransferPrepare();

                    _transferStatusMgr.UpdateStatus(status, "Transfer_Data_Packing");
                    DateTime now = DateTime.Now;
                    // The month and day are not zero-padded, so single-digit values appear as a
                    // single digit in the file name.
                    string zipFileName = "SystemTransfer-" + now.Year + "-" + now.Month + "-" + now.Day + ".zip";
                    string servLogsFile = _rootPath + "/" + zipFileName;
                    _transferHelper.CompressServerData(servLogsFile);

                    //分块
                    List<string> splitFiles = _transferHelper.SplitFile(servLogsFile);
                    //更新状态对象的数据文件列表
                    status.DataNameList = splitFiles.Select(o => Path.GetFileName(o)).ToList();

                    //清理打包后的数据
                    if (splitFiles.Count > 1)
                        System.IO.File.Delete(servLogsFile);

                    _transferStatusMgr.UpdateStatus(status, "Transfer_Data_Packed");

                    //恢复服务
                    _transferHelper.SystemRecover();
                    //设置迁移服务的二开过滤器为不生效状态
                    TransferServerAttribute.IsTransfering = false;

                    // The task ends at Transfer_Data_Downloading, not Transfer_Done, and the
                    // service has already been recovered by then.
                    _transferStatusMgr.UpdateStatus(status, "Transfer_Data_Downloading");
                  }
                  catch (Exception)
                  {
                    AbandonTransfer(status);
                  }
                });
            }
            else
            {
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "ST_TIP_PERM_LESS", "");
                Response.Write(ajaxResponse.String2Json());
            }
        }

        /// <summary>
        /// 获取服务器的压缩数据：只有超级管理员可获取
        /// </summary>
        [Login]
        [HttpGet]
        public ActionResult GetServerDataInZip()
        {
            // The file name is everything after the first "?" of the query, taken as it appears in
            // the URL, for example "?SystemTransfer-x.zip" gives "SystemTransfer-x.zip".
            string zipFileName = Request.Url.Query.Substring(Request.Url.Query.IndexOf("?") + 1);

            string zipFile = _rootPath + "/" + zipFileName;

            // IsInsideFolder turns away names that resolve outside the root, such as "../x". When
            // any check fails the action returns null, which MVC sends as an empty result.
            if ((AccountPriority)Session["Priority"] == AccountPriority.SUPERADMIN
                && IsInsideFolder(_rootPath, zipFile) && System.IO.File.Exists(zipFile))
            {
                string extension = Path.GetExtension(zipFile);
                string mime = FileUtil.GetMimeType(extension);

                return File(zipFile, mime, zipFileName);
            }
            else
                return null;
        }

        /// <summary>
        /// 获取迁移进度
        /// </summary>
        [HttpGet]
        public void GetProceedStatus()
        {
            // Unlike Upgrading, this strips "Key=" with a capital K: "Key=abc" gives "abc".
            string key = Request.QueryString.ToString();
            string processKey = key.Replace("Key=", "");
            ProcessStatus status = ProcessStatusManager.GetInstance().GetStatusByKey(processKey);

            Response.ContentType = "text/event-stream";
            Response.CacheControl = "no-cache";
            // One serialized status is written and flushed per request, so the client has to call
            // again for each update.
            Response.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(status));
            Response.Flush();
        }

        /// <summary>
        /// 接收迁移数据：服务器迁移时由请求者调用
        /// </summary>
        [HttpPost]
        public void ReceiveTransferData(FormCollection formCol, HttpPostedFileBase file)
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;

            // Here this server is the destination: the session comes from the sender's
            // LoginDestServer call made with loginType=force.
            if ((AccountPriority)Session["Priority"] == AccountPriority.SUPERADMIN)
            {
                if (file != null && file.ContentLength > 0)
                {
                    string type = formCol["type"];

                    // A missing or blank type falls back to "online", the folder that
                    // RecoverSystem reads for online transfers.
                    if (type == null || type.Trim().Length == 0)
                        type = SYSTEM_TRANSFER_ONLINE;

                    string patchRoot = Path.Combine(_rootPath, "Patch");
                    string rootPath = Path.Combine(patchRoot, type);
                    string filePath = Path.Combine(rootPath, Path.GetFileName(file.FileName));

                    // Both checks are needed because type and file name each come from the
                    // request: a type of "../x" fails the first check, and a file name that
                    // escapes rootPath fails the second.
                    if (IsInsideFolder(patchRoot, rootPath) && IsInsideFolder(rootPath, filePath))
                    {
                        if (!Directory.Exists(rootPath))
                            Directory.CreateDirectory(rootPath);

                        file.SaveAs(filePath);

                        //响应状态码设为200（即成功）
                        ajaxResponse.StatusCode = 200;
                    }
                }
            }

            // The reply is always written, with status 500 unless the file was saved.
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 恢复数据：目标服务器迁移后由请求者调用
        /// </summary>
        [Login]
        [HttpPost]
        public void RecoverSystem(FormCollection formCol)
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为200（即成功）
            ajaxResponse.StatusCode = 200;
            //进度状态对象
            ProcessStatus status = null;


            //获取传入的迁移类型
            string transferType = formCol["type"];

            // Only an offline recovery gets a status object; in every other case status stays null
            // and the type becomes "online".
            if(transferType == SYSTEM_TRANSFER_OFFLINE)
            {
                status = new ProcessStatus(
                    _transferHelper.SrcSrvMark,
                    "Transfer_Request"
                    );

                ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(status);
            }
            else
                transferType = SYSTEM_TRANSFER_ONLINE;

            Response.Write(ajaxResponse.String2Json());
            // Sends the answer now. Response.End does only that under IIS (MVC's handler is
            // asynchronous); under Mono it aborts this thread, and the recovery below never starts.
            Response.Flush();

            //开启线程进行数据提取
            Task.Run(() =>
            {
                // MergeFile returns the path of the merged archive: its name without extension
                // becomes the mark, and its directory is deleted after extraction.
                string srcSrvMark = null;

                //合并拆分的文件
                if (_transferHelper.MergeFile(transferType, out srcSrvMark))
                {
                    //将迁移给出的压缩包文件解压
                    ZipHelper zipHelper = new ZipHelper();

                    // The data is extracted to Patch/<archive name without extension>, the folder
                    // that UpgradeSystem receives through the mark.
                    zipHelper.ExtractServerData(
                        srcSrvMark,
                        Path.Combine(_rootPath, "Patch", Path.GetFileNameWithoutExtension(srcSrvMark))
                        );


                    //清理已经分发的压缩包
                    Directory.Delete(Path.GetDirectoryName(srcSrvMark), true);

                    // If MergeFile returns false nothing is applied, and because the reply was
                    // already sent the caller is not told.
                    Upgrade(Path.GetFileNameWithoutExtension(srcSrvMark),
                        UpgradeType.Patch,
                        status);
                }
            });
        }

        /// <summary>
        /// 获取备份数据
        /// </summary>
        [Login]
        [HttpPost]
        public void GetBackupsByPage(FormCollection formCol)
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;

            // Pages start at zero and hold 100 entries each: page 2 skips 200 folders and returns
            // up to the next 100.
            int page = int.Parse(formCol["page"]);
            int start = page * 100;

            DirectoryInfo backupRoot = new DirectoryInfo(Path.Combine(_rootPath, "Backup"));

            if (backupRoot.Exists)
            {
                var subDirs = backupRoot.GetDirectories()?.Skip(start)?.Take(100);

                // An empty page or a missing Backup folder leaves status 500 with no message.
                if (subDirs != null && subDirs.Count() > 0)
                {
                    //响应状态码设为200（即成功）
                    ajaxResponse.StatusCode = 200;
                    // Each entry gives the folder's full path as backupName.
                    ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(
                        subDirs.Select(d => new { backupName = d.FullName })
                        );
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// Ends a transfer that failed: its status goes, and a system closed for it is recovered.
        /// </summary>
        private void AbandonTransfer(ProcessStatus status)
        {
            // Removal is by key, so this also works when the status was already removed after a
            // failed upload.
            _transferStatusMgr.RemoveStatusByKey(status.Key);
            // A failure before Transfer_Service_Close only drops the status; the service is
            // recovered only when the flag shows it was closed.
            if (TransferServerAttribute.IsTransfering)
            {
                _transferHelper.SystemRecover();
                TransferServerAttribute.IsTransfering = false;
            }
        }

        /// <summary>
        /// 从历史备份中进行系统恢复
        /// </summary>
        [Login]
        [HttpPost]
        public void RecoverFromBackup(FormCollection formCol)
        {
            //返回客户端的ajax响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            //响应状态码默认设为500（即失败）
            ajaxResponse.StatusCode = 500;

            // The mark is passed to Upgrade as it arrives, typed as a backup.
            string srcSrvMark = formCol["srcSrvMark"];

            if (srcSrvMark != null && srcSrvMark.Trim().Length > 0)
            {
                // Unlike RecoverSystem, this runs in the request itself, so the reply is written
                // only after the upgrade has finished.
                Upgrade(srcSrvMark, UpgradeType.Backup);

                //响应状态码设为200（即成功）
                ajaxResponse.StatusCode = 200;
            }

            Response.Write(ajaxResponse.String2Json());
        }


        /// <summary>
        /// Sends the form body "UserName=..&amp;PassWord=..&amp;loginType=force" and returns true
        /// only when the destination answers with JSON whose StatusCode is 200.
        /// </summary>
        private bool LoginDestServer(string url, string username, string password)
        {
            // A blank URL returns false without sending any request.
            if (url == null || url.Trim().Length == 0)
                return false;

            //构建请求参数
            System.Text.StringBuilder parasBuider = new System.Text.StringBuilder();
            parasBuider.Append("UserName=" + username);
            parasBuider.Append("&");
            parasBuider.Append("PassWord=" + password);
            parasBuider.Append("&");
            parasBuider.Append("loginType=force");
            byte[] paramsBytes = System.Text.Encoding.UTF8.GetBytes(parasBuider.ToString());

            HttpWebResponse response = _transferHelper.DoHttpRequest(
                url,
                paramsBytes,
                null
                );

            return IsResponseOk(response);
        }

        //通知升级完成
        private bool NotifyUpgrade(string url, string type)
        {
            // The body is a single field, "type=online" or "type=offline", which the destination's
            // RecoverSystem reads as formCol["type"].
            if (url == null || url.Trim().Length == 0)
                return false;


            //构建请求参数
            byte[] paramsBytes = System.Text.Encoding.UTF8.GetBytes(
                "type=" + type
                );

            HttpWebResponse response = _transferHelper.DoHttpRequest(
                url,
                paramsBytes,
                null
                );

            return IsResponseOk(response);
        }

        //上传文件
        private bool UploadFile(string url, string filePath)
        {
            // A missing file returns false without sending any request.
            if (!System.IO.File.Exists(filePath))
                return false;


            // The multipart boundary is the current tick count in hex.
            string boundary = DateTime.Now.Ticks.ToString("x");

            StringBuilder preContent = new StringBuilder();
            preContent.Append("--" + boundary);
            preContent.Append(Environment.NewLine);
            // The part is named "file", which binds to the HttpPostedFileBase parameter of
            // ReceiveTransferData.
            preContent.Append("Content-Disposition: form-data; name=\"file\"; filename=\"" + Path.GetFileName(filePath) + "\"");
            preContent.Append(Environment.NewLine);
            preContent.Append("Content-Type: application/octet-stream");
            preContent.Append(Environment.NewLine);
            preContent.Append(Environment.NewLine);
            string preHttpText = preContent.ToString();
            byte[] preHttpBytes = System.Text.Encoding.UTF8.GetBytes(preHttpText);
            byte[] endHttpBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");

            Uri uri = new Uri(url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.KeepAlive = true;
            // With write buffering off, ContentLength must be set before GetRequestStream is
            // called, which is why it is computed inside the using block before the stream is
            // opened.
            request.AllowWriteStreamBuffering = false;
            // The shared container sends the session cookies obtained by LoginDestServer.
            request.CookieContainer = _transferHelper.CookieContainer;
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // 900000 ms is 15 minutes, both to get a response and for each read or write.
            request.Timeout = 900000;
            request.ReadWriteTimeout = 900000;

            HttpWebResponse response = null;

            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // The length is the header bytes plus the file size plus the trailer bytes, for
                // example 150 + 10485760 + 20 = 10485930.
                request.ContentLength = preHttpBytes.Length + fileStream.Length + endHttpBytes.Length;

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(preHttpBytes, 0, preHttpBytes.Length);
                    int ReadLength = 0;
                    byte[] buffer = new byte[4096];

                    // The file is copied in 4 KB blocks, so the whole piece is never held in
                    // memory.
                    while ((ReadLength = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        requestStream.Write(buffer, 0, ReadLength);
                    }

                    requestStream.Write(endHttpBytes, 0, endHttpBytes.Length);
                }
            }

            // GetResponse throws a WebException for an HTTP error status; in TransferServer that
            // lands in the catch block and calls AbandonTransfer.
            response = (HttpWebResponse)request.GetResponse();
            return IsResponseOk(response);
        }

        //真正执行升级操作
        private void Upgrade(string srcSrvMark, UpgradeType type, ProcessStatus status = null)
        {
            // A blank mark returns before the status, the flag or the service is touched.
            if (srcSrvMark == null || srcSrvMark.Trim().Length == 0)
                return;

            //杀死进程
            _transferStatusMgr.UpdateStatus(status, "Transfer_Service_Close");

            //设置迁移服务的二开过滤器为生效状态
            TransferServerAttribute.IsTransfering = true;

            //迁移准备工作
            _transferHelper.TransferPrepare();

            //升级系统
            _transferStatusMgr.UpdateStatus(status, "Transfer_Inform_Upgrade");
            // The service stays closed and IsTransfering stays true while UpgradeSystem applies
            // the patch or backup; recovery and clearing the flag follow in that order.
            _transferHelper.UpgradeSystem(srcSrvMark, type);
            _transferStatusMgr.UpdateStatus(status, "Transfer_System_Recover");
            _transferHelper.SystemRecover();

            //设置迁移服务的二开过滤器为不生效状态
            TransferServerAttribute.IsTransfering = false;

            _transferStatusMgr.UpdateStatus(status, "Transfer_Done");
        }

        /// <summary>
        /// Both paths are made absolute, and a separator is added to the base so that "/app/Patch"
        /// does not match "/app/PatchX/a". For example "/app/Patch/../web.config" resolves to
        /// "/app/web.config" and returns false, and the folder itself also returns false. The
        /// comparison ignores case, and any exception from GetFullPath gives false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            try
            {
                string baseDir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;

                return Path.GetFullPath(path).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool IsResponseOk(HttpWebResponse response)
        {
            // A null response counts as failure.
            if (response == null)
                return false;

            // Closing the response frees its connection: the requests to the other server would
            // otherwise wait for a free one (Mono keeps two per server).
            using (response)
            {
                StreamReader reader = new StreamReader(response.GetResponseStream());
                // A body that is not JSON makes DeserializeObject throw, and the exception reaches
                // the caller.
                AjaxResponse ajaxResponse = JsonConvert.DeserializeObject<AjaxResponse>(reader.ReadToEnd());

                return ajaxResponse != null && ajaxResponse.StatusCode == 200;
            }
        }
    }
}
