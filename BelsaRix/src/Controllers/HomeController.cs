/*
 * Serves the home and settings pages and answers their AJAX posts. Most POST actions build an
 * AjaxResponse, set a status code and write its JSON straight to the response instead of returning
 * a view, while the upload and service actions redirect back to Setting or Index. Per-user context
 * comes from the session keys User, UserId, PUser and Priority, which these actions read but never
 * set. System, domain and client settings live in config files: actions that change them read the
 * whole list, modify it in memory and write it back. Successful changes are usually recorded
 * through OperateRecorder.AddLog under a language key, and replies shown to users are looked up
 * with LangHelper.GetLangByKey.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using MiraLin;
using MiraLin.Entity.Device;
using MiraLin.Entity.Account;
using BelsaRix.AcsServer.Control;
using System.Runtime.Remoting.Contexts;
using System.Net;
using BelsaRix.Core;
using System.IO;
using BelsaRix.Config;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.Mail;
using BelsaRix.Models;
using BelsaRix.Modules.ModelManagement;
using BelsaRix.Modules.Network;
using BelsaRix.Modules.ProxyServer;
using BelsaRix.Modules.Rule;
using BelsaRix.Modules.Sms;
using BelsaRix.Service;
using BelsaRix.Filters;
using BelsaRix.Utils;
using System.Diagnostics;
using BelsaRix.Maintain.Performance;
using BelsaRix.Maintain.Repair;
using BelsaRix.Maintain.Backup;
using BelsaRix.Maintain.Update;
using BelsaRix.Modules.I18n;
using System.Web.UI;
using BelsaRix.Maintain.Monitor;
using BelsaRix.Maintain.Website;
using System.Text.RegularExpressions;
using BelsaRix.MountManagement.RenviraClient;
using BelsaRix.Modules.Statistics;
using System.Threading;
using Newtonsoft.Json;
namespace BelsaRix.Controllers
{
    /// <summary>
    /// The three filter attributes apply to every action in the class, yet Index still checks the
    /// session user itself.
    /// </summary>
    [Initialize]
    [Url]
    [Login]
    public class HomeController : Controller
    {
        /// <summary>
        /// Table preference records, looked up by user id plus table name; shared by
        /// GetDeviceItemStatusSheet and SetDeviceItemStatusSheet.
        /// </summary>
        private TableFavorProxy _tableFavorProxy = null;
        /// <summary>
        /// Used only by GetSystemInfo, to count the session user's devices.
        /// </summary>
        private DeviceProxy _deviceProxy = null;
        /// <summary>
        /// Per-user custom settings, used here for the Renvira server address; the view-option
        /// actions create their own CustomProxy instead of using this field.
        /// </summary>
        private CustomProxy _customProxy = null;
        /// <summary>
        /// MVC's default controller factory builds a new controller for each request, so these
        /// proxies live only for one request.
        /// </summary>
        public HomeController()
        {
            _tableFavorProxy = new TableFavorProxy();
            _deviceProxy = new DeviceProxy();
            _customProxy = new CustomProxy();
        }
        public ActionResult Index()
        {
            // A missing or whitespace-only user name sends the browser to Account/Login; when set,
            // Session["User"] is expected to hold a string.
            if (Session["User"] == null || ((string)Session["User"]).Trim().Length == 0)
                return RedirectToAction("Login", "Account");
            return View();
        }

        /// <summary>
        /// The upload and configuration actions below all redirect back to this page when they
        /// finish.
        /// </summary>
        public ActionResult Setting()
        {
            return View();
        }

        [HttpPost]
        public void GetStatisticData(FormCollection formCol)
        {
            // The table result keeps its default empty values unless the query returns at least
            // one row.
            TableData<Statistic.StatisticData> tableData = new TableData<Statistic.StatisticData>();
            int start = 0;
            // A missing or non-numeric start value is swallowed and leaves start at 0, so the
            // first page is served.
            try
            {
                start = int.Parse(formCol["start"]);
            }
            catch { }
            // Pages hold a fixed 100 rows: start 250 gives page index 2 by integer division, and
            // any start from 0 to 99 gives page 0.
            int pageIndex = start / 100;
            long totalCount = 0;
            Statistic statistic = new Statistic();
            // totalCount is filled by the query and reported as both the total and the filtered
            // count, because no filter is applied here.
            List<Statistic.StatisticData>  dataList = statistic.GetStatisticData(pageIndex, out totalCount);
            if (dataList != null && dataList.Count > 0)
            {
                tableData.recordsFiltered = tableData.recordsTotal = totalCount;
                tableData.data = dataList;
            }
            // The action returns void, so this JSON is the whole reply.
            Response.Write(tableData.String2Json());
        }

        [HttpPost]
        public void GetPerformanceData()
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            // Starts at 500 so that a null result from the collector is reported as failure.
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            PerformCollector performCollector = PerformCollector.GetInstance();
            PerformanceInfo performanceInfo = performCollector.GetPerformanceData();
            if (performanceInfo != null)
            {
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Message holds the performance data as a JSON string, so the client must parse it
                // separately from the outer response.
                ajaxResp.Message = serializer.Serialize(performanceInfo);
            }
            else
            {
                ajaxResp.Message = "Operate Failed";
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void TransferData()
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            // Entry 0 of the system config list is treated as the one system configuration; the
            // list is written back after the flag changes.
            SystemConfigList sysConfigList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
            SystemConfig sysConfig = sysConfigList[0];
            //只有系统超级管理员才有权限进行该操作
            if (!sysConfig.Transfered && (AccountPriority)Session["Priority"] == AccountPriority.ADMINISTRATOR)
            {
                AccountProxy accountProxy = new AccountProxy();
                List<AccountEntity> accountList = accountProxy.All();
                if (accountList != null && accountList.Count > 0)
                {
                    // Each account is migrated in turn through its own DataTransfer; an exception
                    // from one account ends the action before the flag is saved, so the migration
                    // can be run again.
                    foreach (AccountEntity account in accountList)
                    {
                        DataTransfer transfer = new DataTransfer(account);
                        transfer.Transfer();
                    }
                }
                // The flag is set even when no accounts exist, so an empty account list still
                // marks the migration as done.
                sysConfig.Transfered = true;
                sysConfigList.Write(SystemConfig.SYSTEM_CONFIG_FILE);
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void RemoveOverdueData(FormCollection formCol)
        {
            // The date text is handed to DataCleaner exactly as posted; it is not parsed or
            // validated here.
            string date = formCol["date"];
            // backupers is read through Request, so it may come from the form or the query string,
            // as a comma-separated list of BackuperType names.
            string[] backupersStr = Request["backupers"]?.Split(',');
            AjaxResponse ajaxResp = new AjaxResponse();
            AccountProxy accountProxy = new AccountProxy();
            AccountEntity account = accountProxy.GetAccountById((string)Session["UserId"]);
            // Split always returns at least one element for a non-null string, so this test only
            // rejects a missing backupers value or an unknown account.
            if (account != null && backupersStr != null && backupersStr.Count() > 0)
            {
                List<BackuperType> backupers = new List<BackuperType>();
                foreach (string backupStr in backupersStr)
                {
                    BackuperType backuper;
                    // Enum.TryParse is case-sensitive here and also accepts numeric strings; names
                    // that fail to parse are dropped, and if none parse DataCleaner still runs
                    // with an empty list.
                    if(Enum.TryParse<BackuperType>(backupStr, out backuper))
                        backupers.Add(backuper);
                }
                DataCleaner cleaner = new DataCleaner(account, date, backupers);
                cleaner.StartClean();
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "HM_MSG_CLEAR_OVERDUE", date);
            }
            // The OK status and the done message are sent on every path, including when the
            // cleanup was skipped.
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            ajaxResp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            Response.Write(ajaxResp.String2Json());
        }
        [HttpPost]
        public void GetBackuperTypeList()
        {
            string userId = (string)Session["UserId"];
            AjaxResponse ajaxResp = new AjaxResponse();
            // BadRequest remains only if BackuperType had no names.
            ajaxResp.StatusCode = (int)HttpStatusCode.BadRequest;
            Dictionary<string, string> backups = new Dictionary<string, string>();
            foreach (string type in Enum.GetNames(typeof(BackuperType)))
            {
                // The translation key is built from the upper-cased enum name; for a name Xyz the
                // lookup key is ST_BACKUPER_XYZ.
                string transModel = "ST_BACKUPER_" + type.ToUpper();
                string backupTrans = LangHelper.GetLangByKey(null, transModel);
                // Keys are the raw enum names, the same form that RemoveOverdueData parses back
                // into BackuperType.
                backups.Add(type, backupTrans);
            }
            if (backups.Count > 0)
            {
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                ajaxResp.Message = serializer.Serialize(backups);
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public ActionResult UpgradeService(HttpPostedFileBase uploadService, FormCollection formCol)
        {
            // Missing or empty uploads go straight to the redirect without any message.
            if (uploadService != null && uploadService.ContentLength > 0)
            {
                string serviceType = formCol["serviceType"];
                string fileName = Path.GetFileName(uploadService.FileName);
                string fileExt = Path.GetExtension(fileName);
                // The extension test is case-sensitive, so a file ending in .ZIP is ignored.
                if (fileExt == ".zip")
                {
                    ServiceBase service = null;
                    // Only the codes OTS and DOS map to a service; any other code leaves service
                    // null and nothing is saved.
                    switch (serviceType)
                    {
                        case "OTS":
                            service = new OverdueTrackerService();
                            break;
                        case "DOS":
                            service = new DeviceOrientatorService();
                            break;
                    }
                    if (service != null)
                    {
                        ServiceUpdater updater = new ServiceUpdater(service);
                        // The patch is saved in the updater's own patch directory under the
                        // uploaded name; an existing file of that name is deleted first.
                        string savePath = updater.UpdatePatchDir + "/" + fileName;
                        if (System.IO.File.Exists(savePath))
                            System.IO.File.Delete(savePath);
                        uploadService.SaveAs(savePath);
                        // Only a successful Update is logged; either way the browser is sent back
                        // to Setting.
                        if (updater.Update(savePath))
                            OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "ST_MSG_SERVICE_UPG", serviceType);
                    }
                }
            }
            return RedirectToAction("Setting", "Home");
        }

        [HttpPost]
        public ActionResult UpdateRENVIRAClient(HttpPostedFileBase uploadClient, FormCollection formCol)
        {
            if (uploadClient != null && uploadClient.ContentLength > 0)
            {
                // bool.Parse accepts true or false in any letter case and throws on a missing or
                // other value.
                bool force = bool.Parse(formCol["force"]);
                string fileName = Path.GetFileName(uploadClient.FileName);
                string fileExt = Path.GetExtension(fileName);
                // Only a file named exactly RENVIRA_Client.zip, in that letter case, is accepted.
                if (fileName == "RENVIRA_Client.zip" && fileExt == ".zip")
                {
                    // The package is saved under a fixed name in the clients directory, replacing
                    // any earlier package, and only then is the updater created and started.
                    string savePath = RenviraClientUtil.RENVIRA_CLIENTS_DIR + "/RENVIRA_Client.zip";
                    if (System.IO.File.Exists(savePath))
                        System.IO.File.Delete(savePath);
                    uploadClient.SaveAs(savePath);
                    RENVIRAClientUpdater updater = new RENVIRAClientUpdater(force);
                    updater.StartUpdate();
                    // The log key records whether the update was forced.
                    string model = force ? "ST_MSG_UPDATE_CLIENT_FORCE" : "ST_MSG_UPDATE_CLIENT";
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], model);
                }
            }
            return RedirectToAction("Setting", "Home");
        }

        [HttpGet]
        public ActionResult DownloadTransDoc()
        {
            // The same fixed lang.xls path that ImportTransDoc overwrites.
            string fileName = HttpRuntime.AppDomainAppPath + "/Resources/lang.xls";
            if (System.IO.File.Exists(fileName))
            {
                string fileExt = Path.GetExtension(fileName);
                // The content type is derived from the file extension through FileUtil.
                string contentType = FileUtil.GetMimeType(fileExt);
                return File(fileName, contentType, "lang.xls");
            } 
            // When the file is missing, the translated message is written directly and null is
            // returned, which MVC treats as an empty result, so the client receives only the text.
            Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE"));
            return null;
        }

        [HttpPost]
        public ActionResult ImportTransDoc(HttpPostedFileBase uploadFile, FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            // BadRequest is kept unless the upload is exactly lang.xls.
            ajaxResp.StatusCode = (int)HttpStatusCode.BadRequest;
            if (uploadFile != null && uploadFile.ContentLength > 0)
            {
                string fileName = Path.GetFileName(uploadFile.FileName);
                string fileExt = Path.GetExtension(fileName);
                //目前只允许上传和服务器端翻译文件相同的文件名
                if (fileExt == ".xls" && fileName == "lang.xls")
                {
                    // The Resources directory is created when it does not exist yet, and any
                    // existing lang.xls is deleted before the new one is saved.
                    string savePath = HttpRuntime.AppDomainAppPath + "/Resources";
                    string filePath = savePath + "/" + fileName;
                    if (!Directory.Exists(savePath))
                        Directory.CreateDirectory(savePath);
                    if (System.IO.File.Exists(filePath))
                        System.IO.File.Delete(filePath);
                    uploadFile.SaveAs(filePath);
                    ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                }
            }
            Response.Write(ajaxResp.String2Json());
            return RedirectToAction("Setting", "Home");
        }

        [HttpPost]
        public ActionResult UpdateApp(HttpPostedFileBase uploadApp, FormCollection formCol)
        {
            if (uploadApp != null && uploadApp.ContentLength > 0)
            {
                string fileName = Path.GetFileName(uploadApp.FileName);
                string fileExt = Path.GetExtension(fileName);
                if (fileExt == ".zip")
                {
                    // The app name is fixed, so every zip uploaded here goes to the same updater
                    // and patch directory.
                    string appName = "RenviraUpdater";//目前适配FDMS客户端升级
                    AppUpdater updater = new AppUpdater(appName);
                    string savePath = updater.AppPatchDir + "/" + fileName;
                    if (System.IO.File.Exists(savePath))
                        System.IO.File.Delete(savePath);
                    uploadApp.SaveAs(savePath);
                    // The outcome of Update is not checked, so the log entry is written after any
                    // call that returns without throwing.
                    updater.Update(savePath);
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "ST_MSG_UPG_APP", appName);
                }
            }
            return RedirectToAction("Setting", "Home");
        }

        [HttpPost]
        public ActionResult UpdateSystem(HttpPostedFileBase uploadSystem, FormCollection formCol)
        {
            if (uploadSystem != null && uploadSystem.ContentLength > 0)
            {
                string fileName = Path.GetFileName(uploadSystem.FileName);
                string fileExt = Path.GetExtension(fileName);
                if (fileExt == ".zip")
                {
                    SystemUpdater updater = new SystemUpdater();
                    // Same order as the other upload actions: an existing file of the same name in
                    // the patch directory is deleted before the upload is saved.
                    string savePath = updater.PatchDir + "/" + fileName;
                    if (System.IO.File.Exists(savePath))
                        System.IO.File.Delete(savePath);
                    uploadSystem.SaveAs(savePath);
                    // As in UpdateApp, the log entry does not depend on the update's outcome.
                    updater.Update(savePath);
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "ST_MSG_UPG_SYS");
                }
            }
            return RedirectToAction("Setting", "Home");
        }

        [HttpPost]
        public void GetDeviceItemStatusSheet(FormCollection formCol)
        {
            string tableName = formCol["tableName"];
            // The posted name is mapped through DeviceUtil before lookup, matching the mapping in
            // SetDeviceItemStatusSheet so both read and write the same record.
            tableName=DeviceUtil.GetDeviceTable(tableName);
            TableFavorEntity favorEntity = _tableFavorProxy.GetFavorByTableName((string)Session["UserId"], tableName);
            // A user with no saved preference gets DeviceUtil.DefaultDeviceAllFavor; a saved one
            // is completed by FillDeviceAllFavor before it is sent.
            if (favorEntity == null)
                favorEntity = DeviceUtil.DefaultDeviceAllFavor;
            else
                DeviceUtil.FillDeviceAllFavor(favorEntity);
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ajaxResp.Message = serializer.Serialize(favorEntity);
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void GetViewCustomOptions()
        {
            string userId = (string)Session["UserId"];
            CustomProxy customProxy = new CustomProxy();
            CustomEntity customEntity = customProxy.GetCustom(userId);
            List<FeatureItem> features = null;
            // The account supplies the priority that picks the default feature list and is also
            // passed to FillViewCustom.
            AccountEntity account = new AccountProxy().GetAccountById(userId);
            // Defaults are used when there is no custom record or it has no feature list; an empty
            // but non-null list is kept as it is.
            if (customEntity == null || customEntity.FeatureList == null)
                features = ViewConfig.GetDefaultCustomView(account.Priority);
            else
                features = customEntity.FeatureList;
            // Saved and default lists alike pass through FillViewCustom with the account's
            // priority before being serialized.
            ViewConfig.FillViewCustom(features, account.Priority);
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ajaxResp.Message = serializer.Serialize(features);
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void SetViewCustomOptions(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;

            string viewCustomOptions = formCol["viewCustomOpts"];
            string userName = (string)Session["User"];
            string userId = (string)Session["UserId"];
            // A missing field makes DeserializeObject throw; a null or empty list leaves the 500
            // status and changes nothing.
            List<FeatureItem> optionList = JsonConvert.DeserializeObject<List<FeatureItem>>(viewCustomOptions);
            if (optionList != null && optionList.Count > 0)
            {
                CustomProxy customProxy = new CustomProxy();
                CustomEntity customEntity = customProxy.GetCustom(userId);
                // The first save creates the record with the user as both owner and user; later
                // saves replace the whole feature list, each case logged under its own key.
                if (customEntity == null)
                {
                    customEntity = new CustomEntity();
                    customEntity.OwnerId = userId;
                    customEntity.UserId = userId;
                    customEntity.FeatureList = optionList;
                    customProxy.AddCustom(customEntity);
                    OperateRecorder.AddLog(userId, userName, "GP_MSG_VIEW_COSTOM_ADD");
                }
                else
                {
                    customEntity.FeatureList = optionList;
                    customProxy.UpdateCustom(customEntity);
                    OperateRecorder.AddLog(userId, userName, "GP_MSG_VIEW_COSTOM_CHG");
                }
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                ajaxResp.Message=LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void GetSystemStatus()
        {
            // The module status list is returned as it is; GetSystemInfo reduces the same list to
            // one flag.
            SystemMonitor monitor = new SystemMonitor();
            List<ModuleStatus> statuses = monitor.GetSystemStatus();
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ajaxResp.Message = serializer.Serialize(statuses);
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void ControlModule(FormCollection formCol)
        {
            // className must be one of the full type names in the switch; any other value leaves
            // the 500 status.
            string className = formCol["className"];
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            StatusMonitor statusMonitor=null;
            // Each case picks that module's Instance; all of them are handled through the
            // StatusMonitor start and stop methods.
            switch (className)
            {
                case "BelsaRix.Core.UdpServer":
                    statusMonitor = UdpServer.Instance;
                    break;
                case "BelsaRix.Core.Manage":
                    statusMonitor = Manage.Instance;
                    break;
                case "BelsaRix.Core.OnlineChecker":
                    statusMonitor = OnlineChecker.Instance;
                    break;
                case "BelsaRix.AcsServer.Control.AcsProcessControlManager":
                    statusMonitor = AcsProcessControlManager.Instance;
                    break;
                case "BelsaRix.Modules.Log.EgsLogServer":
                    statusMonitor = EgsLogServer.Instance;
                    break;
                case "BelsaRix.Modules.Log.LogServer":
                    statusMonitor = LogServer.Instance;
                    break;
                case "BelsaRix.Modules.Log.TraceLogServer":
                    statusMonitor = TraceLogServer.Instance;
                    break;
                case "BelsaRix.Modules.Mail.MailService":
                    statusMonitor = MailService.Instance;
                    break;
                case "BelsaRix.Service.NotifyService":
                    statusMonitor = NotifyService.Instance;
                    break;
                case "BelsaRix.Modules.Rule.RuleServer":
                    statusMonitor = RuleServer.Instance;
                    break;
                case "BelsaRix.Modules.ProxyServer.ProxyController":
                    statusMonitor = ProxyController.Instance;
                    break;
            }
            // A null Instance also leaves the 500 status.
            if(statusMonitor!=null)
            {
                // Works as a toggle: a running module is force-stopped and a stopped one
                // force-started, and OK is sent only when that call reports success.
                if(statusMonitor.InRunning())
                {
                    if (statusMonitor.ForceStop())
                        ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                }
                else
                {
                    if (statusMonitor.ForceStart())
                        ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                }
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void SetDeviceItemStatusSheet(FormCollection formCol)
        {
            string tableName = formCol["tableName"];
            string favors = formCol["params"];
            // An empty or missing params field skips the save but still replies OK with the done
            // message.
            if (favors != null && favors.Length > 0)
            {
                string userName = (string)Session["User"];
                string userId = (string)Session["UserId"];
                // Same table-name mapping as GetDeviceItemStatusSheet, so both use the same
                // record.
                tableName = DeviceUtil.GetDeviceTable(tableName);
                // params is a JSON array of FavorSet; the stored list is replaced as a whole, not
                // merged.
                List<FavorSet> favorSets = JsonConvert.DeserializeObject<List<FavorSet>>(favors);
                TableFavorEntity favorEntity = _tableFavorProxy.GetFavorByTableName(userId, tableName);
                if (favorEntity == null)
                {
                    favorEntity = new TableFavorEntity();
                    favorEntity.OwnerId = userId;
                    favorEntity.TableName = tableName;
                    favorEntity.FavorList = favorSets;
                    // CreateTime is set only on the first insert; updates keep the original time.
                    favorEntity.CreateTime = TimeUtil.CurrentTime;
                    // The proxy works on lists, so the single entity is wrapped in one.
                    _tableFavorProxy.AddFavors(new List<TableFavorEntity>() { favorEntity });
                }
                else
                {
                    favorEntity.FavorList = favorSets;
                    _tableFavorProxy.UpdateFavors(new List<TableFavorEntity>() { favorEntity });
                }
                OperateRecorder.AddLog(userId, userName, "HM_MSG_FAV_SETTING");
            }
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            ajaxResp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void GetUpdateFailRenviraClients()
        {
            string userName = (string)Session["User"];
            string userId = (string)Session["UserId"];
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            // The failure file is read and, when it holds entries, deleted right after they are
            // serialized, so each list is reported once; later calls answer 500 until the file is
            // written again.
            RenviraClientConfigList failClients = RenviraClientConfigList.Read(RenviraClientUtil.UpdateFailFile);
            if (failClients != null && failClients.Count > 0)
            {
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                ajaxResp.Message = serializer.Serialize(failClients);
                System.IO.File.Delete(RenviraClientUtil.UpdateFailFile);
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void GetRenviraClientInfo()
        {
            string pUser = (string)Session["PUser"];
            string userName = (string)Session["User"];
            string userId = (string)Session["UserId"];
            AjaxResponse ajaxResp = new AjaxResponse();

            RenviraClientController renviraClientCtrl = new RenviraClientController();
            // The client config is looked up by the PUser session value, not by the user id.
            FlmConfig flmConfig=renviraClientCtrl.GetRenviraClientInfo(pUser);
            CustomEntity custom = _customProxy.GetCustom(userId);
            // The status reflects only whether the client is online; with the client offline, the
            // config is still sent but with the 500 status.
            ajaxResp.StatusCode = renviraClientCtrl.RenviraClientOnline(pUser) ?(int)HttpStatusCode.OK : (int)HttpStatusCode.InternalServerError;

            if (flmConfig != null)
            {
                // Address order: the user's saved RenviraServerAddress, then the domain from
                // NetworkUtil.GetDomain; if both are blank, the WebSocketSrv value already in the
                // config stays.
                if (custom != null && custom.RenviraServerAddress != null && custom.RenviraServerAddress.Trim().Length > 0)
                    flmConfig.WebSocketSrv = custom.RenviraServerAddress;
                else
                {
                    string domain = NetworkUtil.GetDomain();
                    if(domain !=null && domain.Trim().Length>0)
                        flmConfig.WebSocketSrv = domain;
                }
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                ajaxResp.Message = serializer.Serialize(flmConfig);
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void ModifyRenviraClientInfo(FormCollection formCol)
        {
            string userId = (string)Session["UserId"];
            string renviraSrvAddr = formCol["renviraSrvAddr"];
            string domain = NetworkUtil.GetDomain();
            // A missing or empty address means the current domain is stored explicitly;
            // whitespace-only input is not treated as empty here, unlike the blank test in
            // GetRenviraClientInfo.
            bool default_ = renviraSrvAddr == null || renviraSrvAddr == string.Empty;
            CustomEntity custom = _customProxy.GetCustom(userId);
            if (custom != null)
            {
                custom.RenviraServerAddress = default_ ? domain : renviraSrvAddr;
                _customProxy.UpdateCustom(custom);
            }
            else
            {
                // A new record gets OwnerId and a local-time CreateTime string such as 2000-01-31
                // 13:05:09, but, unlike the one in SetViewCustomOptions, no UserId.
                custom = new CustomEntity();
                custom.OwnerId = userId;
                custom.RenviraServerAddress = default_ ? domain : renviraSrvAddr;
                custom.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                _customProxy.AddCustom(custom);
            }
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            ajaxResp.Message = LangHelper.GetLangByKey(null, "CS_MOD_DONE");
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void GetSystemInfo()
        {
            string userId = (string)Session["UserId"];
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            SysInfo sysInfo = new SysInfo();
            // The device count is per user, while the model count below covers all models.
            sysInfo.DeviceCount = _deviceProxy.CountDevices(userId);
            ModelProvider modelProvider = new ModelProvider();
            sysInfo.ModelCount = modelProvider.CountModels();
            // A null instance counts as disabled rather than failing.
            sysInfo.OnlineCheckEnable = (OnlineChecker.Instance != null && OnlineChecker.Instance.InRunning()) ? true : false;
            sysInfo.NotifyEnable = (UdpServer.Instance != null && UdpServer.Instance.InRunning()) ? true : false;
            SystemMonitor sysMonitor = new SystemMonitor();
            List<ModuleStatus> statuses = sysMonitor.GetSystemStatus();
            if (statuses != null && statuses.Count > 0)
            {
                // One disabled module is enough to flag a service exception, so the loop stops at
                // the first one.
                foreach(ModuleStatus status in statuses)
                {
                    if(!status.Enable)
                    {
                        sysInfo.ServiceException = true;
                        break;
                    }
                }
            }
            // ConfigRepair gets the collected info and the request; when the config check fails,
            // the SysInfo returned by Repair replaces the one built above.
            ConfigRepair repairer = new ConfigRepair(sysInfo, Request);
            if(!repairer.CheckSystemConfig())
                sysInfo = repairer.Repair();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            ajaxResp.Message = serializer.Serialize(sysInfo);
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void RestartIIS()
        {
            string userName = (string)Session["User"];
            // The log is written before the restart is launched; Process.Start does not wait for
            // iisreset, and the action writes no reply.
            OperateRecorder.AddLog((string)Session["UserId"], userName, "HM_MSG_RESTART_IIS");
            Process process = Process.Start("iisreset");
        }

        [HttpGet]
        public ActionResult StartOverdueTransferService()
        {
            OverdueTrackerService transferService = new OverdueTrackerService();
            // Install is called before every start; the matching stop action only stops the
            // service and never uninstalls it.
            transferService.Install();
            transferService.StartService();
            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult StopOverdueTransferService()
        {
            OverdueTrackerService transferService = new OverdueTrackerService();
            transferService.StopService();
            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult StartDeviceOrientateService()
        {
            // Same install-then-start order as the overdue tracker service.
            DeviceOrientatorService orientateService = new DeviceOrientatorService();
            orientateService.Install();
            orientateService.StartService();
            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult StopDeviceOrientateService()
        {
            DeviceOrientatorService orientateService = new DeviceOrientatorService();
            orientateService.StopService();
            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult StartRenvira()
        {
            string pUser = (string)Session["PUser"];
            string userName = (string)Session["User"];
            string userId = (string)Session["UserId"];
            RenviraClientController renviraClientCtrl = new RenviraClientController();
            // The client is registered with this server's IP before the start attempt.
            renviraClientCtrl.AddNewRenviraClient(userId, pUser, NetworkUtil.GetServerIp());
            bool ret = renviraClientCtrl.StartRenviraClient(pUser);
            if (ret)
            {
                OperateRecorder.AddLog(userId, userName, "LG_MSG_RENVIRA_START");
                // Polls the online state up to 5 times with a 1-second sleep, so the request
                // blocks for at most about 5 seconds; the redirect happens whether or not the
                // client came online.
                for(int i = 0; i < 5; ++i)
                {
                    if (renviraClientCtrl.RenviraClientOnline(pUser)) break;
                    Thread.Sleep(1000);
                }
            }
            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult StopRenvira()
        {
            RenviraClientController renviraClientCtrl = new RenviraClientController();
            bool ret = renviraClientCtrl.StopRenviraClient((string)Session["PUser"]);
            if (ret)
            {
                // Logged only when the stop call reports success.
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LG_MSG_RENVIRA_STOP");
            }
            return RedirectToAction("Index");
        }

        [HttpPost]
        public void GetSystemConfig()
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            SystemConfigList sysConfigList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
            if (sysConfigList != null && sysConfigList.Count > 0)
            {
                SystemConfig sysConfig = sysConfigList.First();
                // The machine's valid local IPs are attached to the config before it is sent;
                // nothing is written back to the file here.
                sysConfig.SetIps(NetworkUtil.GetValidLocalIps());
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                // Unlike most actions here, this reply is serialized with Newtonsoft rather than
                // JavaScriptSerializer.
                ajaxResp.Message = JsonConvert.SerializeObject(sysConfig);
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void ModifySystemConfig(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            string webSiteName = formCol["WebSiteName"];
            string domain = formCol["Domain"];
            string serverIp = formCol["ServerIp"];
            // Port, log type and debug flag are parsed before validation, so a missing or
            // malformed value throws instead of returning the 500 status.
            int serverPort = int.Parse(formCol["ServerPort"]);
            int ltype= int.Parse(formCol["LType"]);
            bool debugEnable = bool.Parse(formCol["DebugEnable"]);
            // Requires a non-empty site name, domain and server IP and a port above 0; otherwise
            // nothing is written.
            if (webSiteName != null && webSiteName != string.Empty && domain!=null && domain!=string.Empty
                && serverIp != null && serverIp != string.Empty && serverPort > 0)
            {
                SystemConfigList sysConfigList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
                SystemConfig sysConfig = sysConfigList != null ? sysConfigList.FirstOrDefault() : null;
                if (sysConfig == null)
                    sysConfig = new SystemConfig();
                sysConfig.WebSiteName = webSiteName;
                sysConfig.Domain = domain;
                sysConfig.ServerIp = serverIp;
                sysConfig.ServerPort = serverPort;
                sysConfig.DebugEnable = debugEnable;
                // The posted integer is cast straight to LogType, so any int value is stored as it
                // is.
                sysConfig.LType = (LogType)ltype;
                // The list is reduced to this single entry, dropping any others, before being
                // written.
                sysConfigList.Clear();
                sysConfigList.Add(sysConfig);
                sysConfigList.Write(SystemConfig.SYSTEM_CONFIG_FILE);
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void UpdateDomain(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            string oldDomin = formCol["OldDomain"];
            string newDomain = formCol["NewDomain"];
            string protocolStr = formCol["ProtocolType"];
            Protocol protocol;
            DomainConfig domainConfig = null;
            string iisWebsiteName = NetworkUtil.GetWebsiteName();
            DomainConfigList domainConfigList = DomainConfigList.Read(DomainConfig.DOMAIN_CONFIG_FILE);
            // An unparseable protocol leaves domainConfig null and nothing changes; otherwise an
            // entry must match both the old domain and the protocol.
            if(Enum.TryParse<Protocol>(protocolStr,out protocol))
                domainConfig = domainConfigList == null ? null : domainConfigList.Where(x => x.Domain == oldDomin && x.ProtocolType == protocol).FirstOrDefault();
            if (domainConfig != null && iisWebsiteName != null && iisWebsiteName.Trim() != string.Empty)
            {
                DomainOperator domainOperator = new DomainOperator(iisWebsiteName);
                // The IIS binding is changed first, and the config file is rewritten only when
                // that succeeds, so a failed binding update leaves the file as it was.
                if (domainOperator.UpdateDomamin(domainConfig.Domain, newDomain, (int)domainConfig.ProtocolType))
                {
                    ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                    domainConfig.Domain = newDomain;
                    domainConfigList.Write(DomainConfig.DOMAIN_CONFIG_FILE);
                }
            }

            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void DeleteDomain(FormCollection formCol)
        {
            // Repeated form values under one key come back joined by commas, which Split separates
            // again.
            string domainStr = formCol["Domain[]"];
            string[] domains = domainStr?.Split(',');
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            string iisWebsiteName = NetworkUtil.GetWebsiteName();
            if (iisWebsiteName != null && iisWebsiteName.Trim() != string.Empty && domains != null && domains.Length!=0)
            {
                DomainOperator domainOperator = new DomainOperator(iisWebsiteName);
                DomainConfigList domainConfigList = DomainConfigList.Read(DomainConfig.DOMAIN_CONFIG_FILE);
                if (domainConfigList != null && domainConfigList.Count > 0)
                {
                    // Walks backwards so that RemoveAt does not shift entries that have not been
                    // checked yet.
                    for(int i=domainConfigList.Count-1;i >=0;--i)
                    {
                        if(domains.Contains(domainConfigList[i].Domain))
                        {
                            domainConfigList.RemoveAt(i);
                        }
                    }
                }
                // The file is written before the IIS bindings are removed, so the domains are gone
                // from the file even when DeleteDomain then fails.
                domainConfigList.Write(DomainConfig.DOMAIN_CONFIG_FILE);
                if (domainOperator.DeleteDomain(domains.ToList()))
                    ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void SetDomain(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            string domain = formCol["Domain"];
            string protocolStr = formCol["ProtocolType"];
            Protocol protocol;
            string iisWebsiteName = NetworkUtil.GetWebsiteName();
            if (Enum.TryParse<Protocol>(protocolStr, out protocol) && iisWebsiteName != null
                && iisWebsiteName.Trim() != null && domain != null && domain != string.Empty)
            {
                DomainConfigList domainConfigList = DomainConfigList.Read(DomainConfig.DOMAIN_CONFIG_FILE);
                // A domain already stored with the same protocol is left unchanged and answered
                // with the 500 status.
                DomainConfig domainConfig = domainConfigList != null ? domainConfigList.Where(x => x.Domain == domain && x.ProtocolType == protocol).FirstOrDefault() : null;
                if (domainConfig == null)
                {
                    domainConfig = new DomainConfig();
                    domainConfig.Domain = domain;
                    domainConfig.ProtocolType = protocol;
                    // The new entry is written to the file before the IIS binding is added, and
                    // stays there if AddDomain fails.
                    domainConfigList.Add(domainConfig);
                    domainConfigList.Write(DomainConfig.DOMAIN_CONFIG_FILE);
                    DomainOperator domainOperator = new DomainOperator(iisWebsiteName);
                    if (domainOperator.AddDomain(null, (int)domainConfig.ProtocolType, domain,protocol))
                        ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                }
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public ActionResult SystemSetting(FormCollection formCol)
        {
            string logger = formCol["debugLog"];
            SystemConfigList sysConfigList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
            if (sysConfigList != null && sysConfigList.Count > 0)
            {
                // Only the log type of the first config entry changes; debugLog must be an integer
                // string or int.Parse throws.
                sysConfigList[0].LType = (LogType)int.Parse(logger);
                sysConfigList.Write(SystemConfig.SYSTEM_CONFIG_FILE);
            }
            return RedirectToAction("Setting");
        }

        [HttpPost]
        public void GetAdministratorEmail()
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            SystemConfigList sysConfigList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
            // An absent or empty email list is answered with the 500 status, not with an empty
            // array.
            if (sysConfigList[0].AdministratorEmails != null &&
                sysConfigList[0].AdministratorEmails.AdminEmailList != null && sysConfigList[0].AdministratorEmails.AdminEmailList.Count>0)
            {
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                ajaxResp.Message = JsonConvert.SerializeObject(sysConfigList[0].AdministratorEmails.AdminEmailList);
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void UpdateAdministratorEmail(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            ajaxResp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP");
            string body = null;
            // The raw request body is read as JSON instead of form fields, so the client must post
            // a serialized AdministratorEmailList.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                body = sr.ReadToEnd();
            }
            if (body != null && body.Length > 0)
            {
                AdministratorEmailList adminEmail = JsonConvert.DeserializeObject<AdministratorEmailList>(body);
                if (adminEmail != null && adminEmail.AdminEmailList != null)
                {
                    List<int> indexes = new List<int>();
                    // Duplicates are removed first using CompareEmail, so the indexes gathered
                    // next refer to the deduplicated list.
                    adminEmail.AdminEmailList = adminEmail.AdminEmailList.Distinct(new CompareEmail()).ToList();
                    for(int i = 0; i < adminEmail.AdminEmailList.Count; ++i)
                    {
                        // Blank addresses are marked for removal without testing the pattern.
                        if (adminEmail.AdminEmailList[i].Email == null || adminEmail.AdminEmailList[i].Email.Trim() == "")
                        {
                            indexes.Add(i);
                        }
                        else
                        {
                            Regex reg = new Regex(@"^[a-zA-Z0-9_-][a-zA-Z0-9_.-]+@[a-zA-Z0-9_-]+(\.[a-zA-Z0-9_-]+)+$");
                            Match ma;
                            ma = reg.Match(adminEmail.AdminEmailList[i].Email);
                            if (ma.Success == false)
                            {
                                indexes.Add(i);
                            }
                        }
                    }
                    // Indexes were gathered in ascending order, so removing from the end keeps the
                    // earlier indexes valid.
                    for (int i = indexes.Count - 1; i >= 0; --i)
                        adminEmail.AdminEmailList.RemoveAt(indexes[i]);
                    SystemConfigList sysConfigList = SystemConfigList.Read(SystemConfig.SYSTEM_CONFIG_FILE);
                    SystemConfig sysConfig = sysConfigList[0];
                    // The submitted list replaces the stored one entirely; if every address was
                    // dropped, an empty list is saved and still reported as success.
                    sysConfig.AdministratorEmails = adminEmail;
                    sysConfigList.Write(SystemConfig.SYSTEM_CONFIG_FILE);
                    ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                    ajaxResp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "ST_ADMIN_EMAIL_ADD");
                }
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void AddSMSConfig(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.BadRequest;
            string userId = (string)Session["UserId"];
            SmsAdapter smsAdapter = new SmsAdapter();
            // Parse2SmsConfig builds the config for this user from the form; a null result or a
            // failed add leaves BadRequest.
            ISmsConfig smsConfig = smsAdapter.Parse2SmsConfig(userId, formCol);
            if (smsConfig != null && smsAdapter.AddSmsConfig(smsConfig))
            {
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                OperateRecorder.AddLog(userId, (string)Session["User"], "ST_MSG_SMS_CFG_ADD",
                    SmsAdapter.GetProviderTranslate(smsConfig.ProviderName));
            }
            // Message always carries the adapter's ErrorMessage, whether or not the add succeeded.
            ajaxResp.Message = smsAdapter.ErrorMessage;
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void UpdateSmsConfig(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.BadRequest;
            string userId = (string)Session["UserId"];
            SmsAdapter smsAdapter = new SmsAdapter();
            // Same parse-then-apply path as AddSMSConfig, with UpdateSmsConfig in place of the
            // add.
            ISmsConfig smsConfig = smsAdapter.Parse2SmsConfig(userId, formCol);
            if (smsConfig != null && smsAdapter.UpdateSmsConfig(smsConfig))
            {
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                OperateRecorder.AddLog(userId, (string)Session["User"], "ST_MSG_SMS_CFG_CHG", 
                    SmsAdapter.GetProviderTranslate(smsConfig.ProviderName));
            }
            ajaxResp.Message = smsAdapter.ErrorMessage;
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void DeleteSmsConfig(FormCollection formCol)
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.InternalServerError;
            string userId = (string)Session["UserId"];
            // The config arrives as one JSON field, and the fresh adapter used for the delete has
            // its error message left out of the reply.
            ISmsConfig smsConfig = JsonConvert.DeserializeObject<ISmsConfig>(formCol["smsConfig"]);
            if (smsConfig != null && (new SmsAdapter()).DeleteSmsConfig(smsConfig))
            {
                ajaxResp.StatusCode = (int)HttpStatusCode.OK;
                OperateRecorder.AddLog(userId, (string)Session["User"], "ST_MSG_SMS_CFG_DEL",
                    SmsAdapter.GetProviderTranslate(smsConfig.ProviderName));
            }
            Response.Write(ajaxResp.String2Json());
        }

        [HttpPost]
        public void GetAllSMSConfig()
        {
            AjaxResponse ajaxResp = new AjaxResponse();
            ajaxResp.StatusCode = (int)HttpStatusCode.OK;
            string userId = (string)Session["UserId"];
            SmsAdapter smsAdapter = new SmsAdapter();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Configs are limited to the session user, and the reply is OK even when the list is
            // empty.
            ajaxResp.Message = serializer.Serialize(smsAdapter.GetAllConfig(userId));
            Response.Write(ajaxResp.String2Json());
        }
    }
}
