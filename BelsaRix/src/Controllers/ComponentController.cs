/*
 * Handles the web front end's AJAX calls for two managed components, a record server and a
 * phonebook server. For each one it can start or stop it through ComponentManager, check whether
 * it is online, register it with credentials and read its stored configuration. The record-server
 * actions also count, page, delete and download audio files through RecordRegister. The phonebook
 * actions manage directories and contacts by passing a handler name, a method name and an ordered
 * argument list to PhonebookRegister.ExecuteCmdCommands. Each action creates its own register,
 * keeps no state between requests, writes its JSON reply straight to Response, and logs successful
 * changes with the session's UserId and User through OperateRecorder.
 */
using BelsaRix.Filters;
using BelsaRix.Ipc.Cmd;
using BelsaRix.Models;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.MountManagement;
using BelsaRix.MountManagement.PhonebookServer;
using BelsaRix.MountManagement.RecordServer;
using BelsaRix.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// Every action except DownloadAudio returns void and writes its reply with Response.Write
    /// instead of returning an ActionResult. DownloadAudio returns a FileResult when a file is
    /// found.
    /// </summary>
    [Initialize]
    [Url]
    [Login]
    public class ComponentController : Controller
    {
        #region Action

        [HttpPost]
        public void StartRecordServer()
        {
            AjaxResponse rs = new AjaxResponse();
            // The status starts as InternalServerError and changes only when EnableComponent
            // returns true, so any other outcome reports failure.
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            RecordRegister register = new RecordRegister();
            // ComponentManager acts on the component through the register it wraps. The name
            // passed to EnableComponent picks the component.
            ComponentManager manager = new ComponentManager(register);
            if (manager.EnableComponent("RecordServer"))
            {                
                rs.StatusCode = (int)HttpCommSatus.Success;
                //Add Log
                OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_START_RECORDER");
            }

            // The message stays unset on both success and failure, so the client can only tell the
            // outcome from StatusCode.
            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void StopRecordServer()
        {
            // 停止录音服务
            RecordRegister register = new RecordRegister();
            ComponentManager manager = new ComponentManager(register);
            // DisableComponent's return value is not read, so this action's reply is the same
            // whatever the stop call does.
            manager.DisableComponent("RecordServer");

            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.Success;
            //Add Log
            OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_STOP_RECORDER");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void GetRecordSrvStatus()
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            string respJson;

            RecordRegister register = new RecordRegister();
            // This sends the CheckOnline method of the Power handler with no arguments. A true
            // result means the component answered. On false, respJson becomes the message so the
            // client can show the component's own reply.
            if (register.ExecuteCmdCommands("Power", "CheckOnline", null, out respJson))
            {
                rs.StatusCode = (int)HttpCommSatus.Success;
            }
            else rs.Message = respJson;

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void CountAudioInfos(FormCollection formCol)
        {
            RecordRegister register = new RecordRegister();
            // The device list is limited to the session user's devices. Its size becomes
            // totalDevice, and the same list is passed to CountAudios.
            List<string> deviceList = register.GetAudioDeviceList(Session["UserId"] as string);

            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.Success;
            // Message holds a JSON string nested inside the outer JSON reply, so the client has to
            // parse it a second time to read totalDevice and AudioCount.
            rs.Message = JsonConvert.SerializeObject(
                new
                {
                    totalDevice = deviceList.Count,
                    AudioCount = register.CountAudios(deviceList)
                });

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void GetAudioFiles(FormCollection formCol)
        {
            TableData<AudioInfo> tableData = new TableData<AudioInfo>();

            // The client sends a row offset, not a page number. int.Parse throws if start is
            // missing or not numeric.
            int offset = int.Parse(formCol["start"]);
            // Integer division with a page size of 100 turns the offset into a zero-based page:
            // start 0 gives page 0, 100 gives 1, and 250 also gives 2.
            int pageNum = offset / 100;

            string userId = Session["UserId"] as string;
            int listTotalCount;

            RecordRegister register = new RecordRegister();
            List<AudioInfo> audioList = register.GetAudiosByPage(userId, pageNum, out listTotalCount);
            // On a null or empty list the TableData keeps its default values, so the client gets
            // an empty table and the total count is not filled in.
            if (audioList != null && audioList.Count > 0)
            {
                // The filtered and total counts are both set to the full count, because this
                // action does no filtering of its own.
                tableData.recordsFiltered =
                    tableData.recordsTotal = listTotalCount;
                tableData.data = audioList;
            }

            Response.Write(tableData.String2Json());
        }

        [HttpPost]
        public void DeleteAudios()
        {
            // ASP.NET joins repeated values of one form key with commas, so splitting on commas
            // recovers each id sent as audioIds[]. A missing key gives null through the
            // null-conditional operator.
            string[] audioIds = Request["audioIds[]"]?.Split(',');

            AjaxResponse rs = new AjaxResponse();
            // BadRequest is the reply when no ids arrive. It is replaced only on the path that
            // performs the delete.
            rs.StatusCode = (int)HttpCommSatus.BadRequest;
            if (audioIds != null && audioIds.Length > 0)
            {
                RecordRegister register = new RecordRegister();
                register.DeleteAudios(audioIds.ToList());                

                rs.StatusCode = (int)HttpCommSatus.Success;
                rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");

                //Add Log
                OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_DEL_AUDIOS", audioIds.Length.ToString());
            }

            Response.Write(rs.String2Json());
        }
        
        [HttpGet]
        public FileResult DownloadAudio(string path)
        {
            // A null or empty path goes straight to the JSON failure reply below.
            if (path != null && path != string.Empty)
            {
                RecordRegister register = new RecordRegister();

                //获取应用地址并且拼接成文件地址  
                string basePath = register.CurrentComponentInfo.ComponentFullPath;
                // The relative path from the query string is appended to the component's install
                // folder. It may still contain ".." parts, which IsInsideFolder resolves before
                // the file is opened.
                string fullPath = basePath + "/" + path;
                // The folder check runs before File.Exists, so no file outside the component
                // folder is checked or served.
                if (IsInsideFolder(basePath, fullPath) && System.IO.File.Exists(fullPath))
                {
                    //Add Log
                    OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_DL_AUDIO", Path.GetFileName(fullPath));

                    //获取文件扩展名。用于获取文件的contenttype  
                    string ext = Path.GetExtension(fullPath);
                    //获取contenttype值  
                    string type = FileUtil.GetMimeType(ext);
                    //第一个参数是要下载的文件的路径；第二个参数是指定文件类型，这样浏览器才知道用什么方式打开文件；第三个参数指定文件名，如果不定义该参数，默认使用要下载的文件名  
                    return File(fullPath, type, Path.GetFileName(fullPath));
                }
            }

            // This is reached when the path is empty, leaves the folder, or names no existing
            // file. All three cases give the same failure message.
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;
            rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP");

            Response.Write(rs.String2Json());
            // MVC treats a null result as an empty result, so the body the client receives is only
            // the JSON written just above.
            return null;
        }

        /// <summary>
        /// Returns true only when filePath, fully resolved, lies inside folder. Any exception from
        /// path resolution, such as invalid characters, counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            try
            {
                // Trailing separators are trimmed and exactly one is added back, so "C:\rec" and
                // "C:\rec\" both become "C:\rec\". That stops "C:\record\a.wav" from matching by
                // prefix. An empty folder falls back to the root of the current drive.
                string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "/" : folder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // GetFullPath collapses ".." before the comparison. With folder "C:\rec", the path
                // "C:\rec/../x.wav" resolves to "C:\x.wav", which does not start with "C:\rec\",
                // so the method returns false. The comparison ignores case.
                return Path.GetFullPath(filePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [HttpPost]
        public void RegisterRecordServer(FormCollection formCol)
        {
            // 将录音服务请求注册至录音服务器
            string authName = formCol["authName"];
            // The credentials come from the form, while the server address and port come from the
            // stored record-server configuration read below.
            string authPassword = formCol["authPassword"];

            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            RecordRegister register = new RecordRegister();
            RecordServerConfig config = register.GetRecordServerConfig();
            // The reply reports success only if RegisterServer returns true, and only then is the
            // change logged.
            if (register.RegisterServer(
                config.ServerAddress,
                config.Port,
                authName,
                authPassword))
            {
                rs.StatusCode = (int)HttpCommSatus.Success;
                //Add Log
                OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_CFG_RECORDER");
            }

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void GetRecordServerConfig()
        {
            RecordRegister register = new RecordRegister();
            RecordServerConfig config = register.GetRecordServerConfig();

            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.Success;
            // JavaScriptSerializer writes every public property of the config into Message as a
            // JSON string, which the client parses again.
            rs.Message = new JavaScriptSerializer().Serialize(config);
            

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void StartPhonebookServer()
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            PhonebookRegister register = new PhonebookRegister();
            ComponentManager manager = new ComponentManager(register);
            // This works like StartRecordServer, but also sets a localized done or fail message
            // that the client can display.
            if (manager.EnableComponent("PhonebookServer"))
            {
                rs.StatusCode = (int)HttpCommSatus.Success;
                rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                //Add Log
                OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_START_PB_SRV");
            }
            else rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void StopPhonebookServer()
        {
            AjaxResponse rs = new AjaxResponse();
            // Success and the done message are set before the stop is attempted.
            // DisableComponent's result is not read, so this reply never changes.
            rs.StatusCode = (int)HttpCommSatus.Success;
            rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");

            PhonebookRegister register = new PhonebookRegister();
            ComponentManager manager = new ComponentManager(register);
            manager.DisableComponent("PhonebookServer");            
            //Add Log
            OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_STOP_PH_SRV");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void RegisterPhonebookServer(FormCollection formCol)
        {
            string authName = formCol["authName"];
            string authPassword = formCol["authPassword"];

            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            PhonebookRegister register = new PhonebookRegister();
            // The address and port come from the stored phonebook configuration. Only the user
            // name and password come from the request.
            PhonebookConfig config = register.GetPhonebookConfig();
            if (register.RegisterServer(
                config.ServerAddress,
                config.Port,
                authName,
                authPassword))
            {
                rs.StatusCode = (int)HttpCommSatus.Success;
                rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                //Add Log
                OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_CFG_PB_SRV");
            }
            else rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void GetPhonebookServerConfig()
        {
            PhonebookRegister register = new PhonebookRegister();
            PhonebookConfig config = register.GetPhonebookConfig();

            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.Success;
            rs.Message = new JavaScriptSerializer().Serialize(config);


            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void GetPhonebookStatus()
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            string respJson;

            PhonebookRegister register = new PhonebookRegister();
            // This is the same Power and CheckOnline probe as GetRecordSrvStatus, sent through the
            // phonebook register.
            if (register.ExecuteCmdCommands("Power", "CheckOnline", null, out respJson))
            {
                rs.StatusCode = (int)HttpCommSatus.Success;
            }
            else rs.Message = respJson;

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void AddDirectory(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            string pIdStr = formCol["pId"];
            string dirName = formCol["dirName"];

            int pId = 0;
            // When pId is missing or not a number, TryParse leaves it at 0.
            int.TryParse(pIdStr, out pId);

            // Whitespace-only names are rejected, but the name is sent untrimmed, so leading and
            // trailing spaces reach the handler.
            if (dirName != null && dirName.Trim().Length > 0)
            {
                // The handler takes positional arguments, so the order user name, directory name,
                // parent id has to match what AddDirectory expects.
                List<object> cmdArgs = new List<object>();
                cmdArgs.Add((string)Session["User"]);
                cmdArgs.Add(dirName);
                cmdArgs.Add(pId);

                string respJson;
                PhonebookRegister register = new PhonebookRegister();
                if (
                    register.ExecuteCmdCommands("SylaraIPPhoneDirectoryHandler", "AddDirectory", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    //Add Log
                    OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_DIR_ADD", dirName);
                }
                else rs.Message = respJson;
            }
            else rs.Message = LangHelper.GetLangByKey(null, "MM_TIP_PARAM_ERR");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void UpdateDirectory(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            string idStr = formCol["id"];
            string dirName = formCol["dirName"];

            int id = 0;
            // An id that is missing or not a number becomes 0 and is still sent. Only the new name
            // is validated.
            int.TryParse(idStr, out id);

            if (dirName != null && dirName.Trim().Length > 0)
            {
                // The argument order is directory id, then new name.
                List<object> cmdArgs = new List<object>();
                cmdArgs.Add(id);
                cmdArgs.Add(dirName);

                string respJson;
                PhonebookRegister register = new PhonebookRegister();
                if (
                    register.ExecuteCmdCommands("SylaraIPPhoneDirectoryHandler", "UpdateDirectory", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    //Add Log
                    OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_DIR_CHG", dirName);
                }
                else rs.Message = respJson;
            }
            else rs.Message = LangHelper.GetLangByKey(null, "MM_TIP_PARAM_ERR");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void RemoveDirectories(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            string idsStr = formCol["ids[]"];
            // RemoveEmptyEntries drops blanks from the comma-joined ids[] values: "3,,5" gives
            // ["3","5"]. The ids stay strings, and each one becomes its own positional argument.
            List<string> ids = idsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (ids != null && ids.Count > 0)
            {
                List<object> cmdArgs = new List<object>(ids);
                
                string respJson;
                PhonebookRegister register = new PhonebookRegister();
                if (
                    register.ExecuteCmdCommands("SylaraIPPhoneDirectoryHandler", "RemoveDirectories", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    //Add Log
                    OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_DIR_DEL", ids.Count.ToString());
                }
                else rs.Message = respJson;
            }
            else rs.Message = LangHelper.GetLangByKey(null, "MM_TIP_PARAM_ERR");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void GetSubDirectoriesByPage(FormCollection formCol)
        {
            TableData<PhonebookDirecotry> tableData = new TableData<PhonebookDirecotry>();

            // The offset-to-page rule is the same as in GetAudioFiles: start 250 gives page 2.
            int pageNum = int.Parse(formCol["start"]) / 100;

            string pIdStr = formCol["pId"];
            int pId = 0;
            int.TryParse(pIdStr, out pId);

            // The arguments are parent id, page number and page size, with 100 passed explicitly
            // as the page size.
            List<object> cmdArgs = new List<object>();
            cmdArgs.Add(pId);
            cmdArgs.Add(pageNum);
            cmdArgs.Add(100);

            string respJson;
            PhonebookRegister register = new PhonebookRegister();
            if (
                register.ExecuteCmdCommands("SylaraIPPhoneDirectoryHandler", "GetSubDirectoriesByPage", cmdArgs, out respJson)
                )
            {
                // respJson is parsed twice: first into the CmdResponse envelope, then its RespData
                // string into DirecotryData. If the envelope's status is not Success, the table
                // stays empty.
                CmdResponse resp = JsonConvert.DeserializeObject<CmdResponse>(respJson);
                if (resp.StatusCode == (int)HttpCommSatus.Success)
                {
                    DirecotryData dirData = JsonConvert.DeserializeObject<DirecotryData>(resp.RespData);
                    
                    // The total count comes from the phonebook component, not from the length of
                    // the returned list.
                    tableData.recordsFiltered = tableData.recordsTotal = dirData.TotalCount;
                    tableData.data = dirData.DirList;
                }
            }

            Response.Write(tableData.String2Json());
        }

        [HttpPost]
        public void GetUserDirectoriesByPage(FormCollection formCol)
        {
            TableData<PhonebookDirecotry> tableData = new TableData<PhonebookDirecotry>();

            int pageNum = int.Parse(formCol["start"]) / 100;

            List<object> cmdArgs = new List<object>();
            // Instead of a parent id, the directories are chosen by the session user name.
            cmdArgs.Add((string)Session["User"]);
            cmdArgs.Add(pageNum);
            cmdArgs.Add(100);

            string respJson;
            PhonebookRegister register = new PhonebookRegister();
            if (
                register.ExecuteCmdCommands("SylaraIPPhoneDirectoryHandler", "GetUserDirectoriesByPage", cmdArgs, out respJson)
                )
            {
                CmdResponse resp = JsonConvert.DeserializeObject<CmdResponse>(respJson);
                if (resp.StatusCode == (int)HttpCommSatus.Success)
                {
                    DirecotryData dirData = JsonConvert.DeserializeObject<DirecotryData>(resp.RespData);

                    tableData.recordsFiltered = tableData.recordsTotal = dirData.TotalCount;
                    tableData.data = dirData.DirList;
                }
            }

            Response.Write(tableData.String2Json());
        }

        [HttpPost]
        public void CountDirectories(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            PhonebookRegister register = new PhonebookRegister();
            // The phonebook account is looked up by the session user name before any count is
            // requested.
            PhonebookAccount account = register.GetPhonebookAccount((string)Session["User"]);
            if (account != null)
            {
                List<object> cmdArgs = new List<object>();
                cmdArgs.Add((string)Session["User"]);
                string respJson;
                if(
                    register.ExecuteCmdCommands("SylaraIPPhoneDirectoryHandler", "CountSubDirectories", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    // Unlike the paging actions, the raw respJson is passed to the client
                    // unparsed.
                    rs.Message = respJson;
                }
            }
            else
                register.AddPhonebookAccount((string)Session["User"], Encrypt.MD5_16((string)Session["UserId"]));

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void AddContacts(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            // contacts is sent as one string argument. Its contents are not checked here beyond
            // being non-blank.
            string contacts = formCol["contacts"];

            if (contacts != null && contacts.Trim().Length > 0)
            {
                List<object> cmdArgs = new List<object>();
                cmdArgs.Add(contacts);

                string respJson;
                PhonebookRegister register = new PhonebookRegister();
                if (
                    register.ExecuteCmdCommands("DirectoryEntryHandler", "AddDirectories", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    //Add Log
                    OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_CTT_ADD");
                }
                else rs.Message = respJson;
            }
            else rs.Message = LangHelper.GetLangByKey(null, "MM_TIP_PARAM_ERR");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void UpdateContacts(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            string contacts = formCol["contacts"];

            if (contacts != null && contacts.Trim().Length > 0)
            {
                List<object> cmdArgs = new List<object>();
                cmdArgs.Add(contacts);

                string respJson;
                PhonebookRegister register = new PhonebookRegister();
                if (
                    register.ExecuteCmdCommands("DirectoryEntryHandler", "UpdateDirectories", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    //Add Log
                    OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_CTT_CHG");
                }
                else rs.Message = respJson;
            }
            else rs.Message = LangHelper.GetLangByKey(null, "MM_TIP_PARAM_ERR");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void RemoveContacts(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            string idsStr = formCol["ids[]"];
            // The ids are split in the same way as in RemoveDirectories, and each id becomes its
            // own argument.
            List<string> ids = idsStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (ids != null && ids.Count > 0)
            {
                List<object> cmdArgs = new List<object>(ids);

                string respJson;
                PhonebookRegister register = new PhonebookRegister();
                if (
                    register.ExecuteCmdCommands("DirectoryEntryHandler", "RemoveDirectories", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    rs.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    //Add Log
                    OperateRecorder.AddLog(
                    Session["UserId"] as string,
                    Session["User"] as string,
                    "MM_MSG_CTT_DEL", ids.Count.ToString());
                }
                else rs.Message = respJson;
            }
            else rs.Message = LangHelper.GetLangByKey(null, "MM_TIP_PARAM_ERR");

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void GetContactsByPage(FormCollection formCol)
        {
            TableData<PhonebookContact> tableData = new TableData<PhonebookContact>();

            int pageNum = int.Parse(formCol["start"]) / 100;

            int dirId = 0;
            // A missing or non-numeric dirId becomes 0. The arguments are directory id, page
            // number and a page size of 100.
            int.TryParse(formCol["dirId"], out dirId);

            List<object> cmdArgs = new List<object>();
            cmdArgs.Add(dirId);
            cmdArgs.Add(pageNum);
            cmdArgs.Add(100);

            string respJson;
            PhonebookRegister register = new PhonebookRegister();
            if (
                register.ExecuteCmdCommands("DirectoryEntryHandler", "GetDirectoriesByPage", cmdArgs, out respJson)
                )
            {
                // The reply is parsed in two steps, the CmdResponse envelope and then ContactData,
                // as in GetSubDirectoriesByPage.
                CmdResponse resp = JsonConvert.DeserializeObject<CmdResponse>(respJson);
                if (resp.StatusCode == (int)HttpCommSatus.Success)
                {
                    ContactData ctData = JsonConvert.DeserializeObject<ContactData>(resp.RespData);

                    tableData.recordsFiltered = tableData.recordsTotal = ctData.TotalCount;
                    tableData.data = ctData.ContactList;
                }
            }

            Response.Write(tableData.String2Json());
        }

        [HttpPost]
        public void CountContacts(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            PhonebookRegister register = new PhonebookRegister();
            // This mirrors CountDirectories: the account is created on first use, and counts come
            // back on later calls.
            PhonebookAccount account = register.GetPhonebookAccount((string)Session["User"]);
            if (account != null)
            {
                List<object> cmdArgs = new List<object>();
                cmdArgs.Add((string)Session["User"]);
                string respJson;
                if (
                    register.ExecuteCmdCommands("DirectoryEntryHandler", "CountAllContacts", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    rs.Message = respJson;
                }
            }
            else
                register.AddPhonebookAccount((string)Session["User"], Encrypt.MD5_16((string)Session["UserId"]));

            Response.Write(rs.String2Json());
        }

        [HttpPost]
        public void SetImage(FormCollection formCol)
        {
            AjaxResponse rs = new AjaxResponse();
            rs.StatusCode = (int)HttpCommSatus.InternalServerError;

            // int.Parse throws if contactId or type is missing or not numeric. This happens before
            // the image check.
            int contactId = int.Parse(formCol["contactId"]);
            int type = int.Parse(formCol["type"]);
            string image = formCol["image"];

            if (image != null && image.Trim().Length > 0)
            {
                List<object> cmdArgs = new List<object>();
                cmdArgs.Add(contactId);
                cmdArgs.Add(type);
                cmdArgs.Add(image);

                string respJson;
                PhonebookRegister register = new PhonebookRegister();
                if (
                    register.ExecuteCmdCommands("DirectoryEntryHandler", "SetContactImage", cmdArgs, out respJson)
                    )
                {
                    rs.StatusCode = (int)HttpCommSatus.Success;
                    // These messages are fixed English strings, not localized keys, and this
                    // action writes no operation log.
                    rs.Message = "Operate Success";
                }
                else rs.Message = respJson;
            }
            else rs.Message = "Empty Parameter";

            Response.Write(rs.String2Json());
        }
        #endregion
    }
}
