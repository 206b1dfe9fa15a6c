/*
 * Serves upgrade configuration files by request path and handles the admin actions around
 * upgrades. Upgrade configs and firmware go through the upgrade manager, version configs and patch
 * packages through the version manager. The controller also asks a remote release server for the
 * newest version and starts a background system upgrade. Most actions write an AjaxResponse or
 * TableData as JSON straight to Response instead of returning a view. The upgrade task records its
 * progress in the ProcessStatusManager instance fetched in the constructor, so its status entry
 * lives on after this controller instance is gone.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using ModuleLogger = BelsaRix.Modules.Log.Logger;
using ModuleLangHelper = BelsaRix.Modules.I18n.LangHelper;
using ModuleUpgManager = BelsaRix.Modules.UpgradeServer.UpgradeManager;
using ModuleUpgCfg = BelsaRix.Modules.UpgradeServer.UpgradeConfig;
using ModuleVersionManager = BelsaRix.Modules.UpgradeServer.VersionManager;
using ModuleVersionCfg = BelsaRix.Modules.UpgradeServer.VersionConfig;
using ProcessStatus = BelsaRix.Service.ProcessStatus;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    public class UpgradeController : Controller
    {
        // 升级服务器管理对象
        ModuleUpgManager _upgMgr = null;

        // 版本管理对象
        ModuleVersionManager _verMgr = null;

        // 升级状态管理对象
        ProcessStatusManager _upgradeStatusMgr = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        public UpgradeController()
        {
            // Both managers are created anew for each controller instance, while the status
            // manager comes from GetInstance, so status entries are not held in a per-controller
            // field.
            _upgMgr = new ModuleUpgManager();
            _verMgr = new ModuleVersionManager();
            _upgradeStatusMgr = ProcessStatusManager.GetInstance();
        }

        /// <summary>
        /// 系统升级
        /// </summary>
        /// <returns></returns>
        [Login]
        public ActionResult Upgrade()
        {
            return View();
        }

        /// <summary>
        /// 获取升级文件
        /// </summary>
        public void Index()
        {
            // The full URL path (query string excluded) is used as the config name. For example, a
            // request for /upgrade/a.cfg?x=1 looks up "/upgrade/a.cfg".
            string configName = Request.Url.AbsolutePath;

            // Only the body text signals a missing config; the HTTP status code is not changed
            // here.
            string content = "404 Not Found";
            string cfgContent = _upgMgr.GetUpgradeConfigContent(configName);
            if (cfgContent != null)
                content = cfgContent;

            Response.Write(content);
        }

        /// <summary>
        /// 删除升级文件配置
        /// </summary>
        [Login]
        [HttpPost]
        public void DeleteUpgradeConfigs()
        {
            // Posted array values sent under the same key come back from Request as one
            // comma-joined string. For example, upgCfgs[]=a&upgCfgs[]=b gives "a,b", which splits
            // into two names; a name that itself holds a comma would be split too.
            string cfgNames = Request["upgCfgs[]"];
            string[] configNames = cfgNames != null ? cfgNames.Split(',') : null;
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Upgrade";
            response.Action = "Upgrade";
            // Starts as 400 and is raised to 200 only when at least one name was sent.
            response.StatusCode = 400;

            // 批量删除
            if (configNames != null && configNames.Length > 0)
            {
                _upgMgr.DeleteUpgradeConfigs(configNames.ToList());
                response.StatusCode = 200;
                response.Message = ModuleLangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 获取升级配置信息
        /// </summary>
        /// <param name="formCol"></param>
        [Login]
        [HttpPost]
        public void GetUpgCfgByPage(FormCollection formCol)
        {
            TableData<ModuleUpgCfg> dataTable = new TableData<ModuleUpgCfg>();
            // A missing or non-numeric start value makes int.Parse throw before any lookup.
            int startPos = int.Parse(formCol["start"]);
            string searchVal = formCol["search"];
            string orderCol = formCol["order"];
            string orderType = formCol["orderType"];

            List<ModuleUpgCfg> configs = null;
            // A blank or whitespace-only search is treated as no search; both branches fetch a
            // fixed page of 100 rows from startPos with the requested ordering.
            if (searchVal == null || searchVal.Trim().Length == 0)
                configs = _upgMgr.GetUpgradeConfigs(startPos, 100, orderCol, orderType);
            else
                configs = _upgMgr.SearchUpgradeConfigs(startPos, 100, searchVal, orderCol, orderType);
            if (configs != null && configs.Count > 0)
            {
                // Both totals come from UpgradeConfigCount, in the search branch as well. When no
                // rows match, the counts and data keep TableData's defaults.
                dataTable.recordsFiltered = dataTable.recordsTotal = _upgMgr.UpgradeConfigCount;
                dataTable.data = configs;
            }

            Response.Write(dataTable.String2Json());
        }

        /// <summary>
        /// 准备上传
        /// </summary>
        /// <param name="formCol"></param>
        [Login]
        [HttpPost]
        public void PrepareUpload(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Upgrade";
            response.Action = "Upgrade";
            response.StatusCode = 400;

            string model = formCol["model"];
            string vendor = formCol["vendor"];
            string hardwareVersion = formCol["hwVersion"];
            string softwareVersion = formCol["swVersion"];
            string firmware = formCol["firmware"];
            string upgCfgFile = formCol["upgCfgFile"];
            // All five identifying fields must be non-blank; upgCfgFile is optional and names an
            // existing entry to replace.
            if (model != null && model.Trim().Length > 0
                && vendor != null && vendor.Trim().Length > 0
                && hardwareVersion != null && hardwareVersion.Trim().Length > 0
                && softwareVersion != null && softwareVersion.Trim().Length > 0
                && firmware != null && firmware.Trim().Length > 0)
            {
                // Deleting the named entry before adding lets an edit work as delete-then-add, so
                // the new values do not collide with the entry being replaced.
                if (upgCfgFile != null && upgCfgFile.Trim().Length > 0)
                    _upgMgr.DeleteUpgradeConfigs(new List<string>() { upgCfgFile });
                // A false result is reported as the config already existing.
                if (_upgMgr.AddUpgradeConfig(model, softwareVersion, vendor, hardwareVersion, firmware))
                {
                    response.StatusCode = 200;
                    response.Message = ModuleLangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                }
                else
                    response.Message = ModuleLangHelper.GetLangByKey(null, "UM_TIP_CFG_EXISTED");
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 上传升级配置文件
        /// </summary>
        /// <param name="file"></param>
        [Login]
        [HttpPost]
        public void UpgradeConfigUpload(HttpPostedFileBase file)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 400;
            // Only the bare file name from the client is used (see GetUploadFileName); a rejected
            // name leaves the status at 400.
            string fileName = file != null ? GetUploadFileName(file) : null;
            if (file != null && file.ContentLength > 0 && fileName != null)
            {
                // Config files and firmware share FirmwareModel.CurrentDir, so an upload with the
                // same name as an earlier one of either kind replaces it.
                string path = _upgMgr.FirmwareModel.CurrentDir + "/" + fileName;  // 文件存储路径

                // The existing file is deleted first so that SaveAs writes the new upload in its
                // place.
                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                file.SaveAs(path);

                // The saved file stays on disk whatever the check returns; only the reported
                // status depends on CheckUpgradeConfigFile.
                if (_upgMgr.CheckUpgradeConfigFile(path))
                    response.StatusCode = 200;
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 上传固件
        /// </summary>
        /// <param name="file"></param>
        [Login]
        [HttpPost]
        public void FirmwareUpload(HttpPostedFileBase file)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 400;
            string fileName = file != null ? GetUploadFileName(file) : null;
            if (file != null && file.ContentLength > 0 && fileName != null)
            {
                string path = _upgMgr.FirmwareModel.CurrentDir + "/" + fileName;  // 文件存储路径

                if (System.IO.File.Exists(path))
                    System.IO.File.Delete(path);
                file.SaveAs(path);
                // Firmware content is not inspected; success means the file was saved.
                response.StatusCode = 200;
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 获取上传文件的文件名（不含目录部分）
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private static string GetUploadFileName(HttpPostedFileBase file)
        {
            // Path.GetFileName keeps only the part after the last directory separator; for
            // example, "C:\fw\a.bin" becomes "a.bin".
            string fileName = System.IO.Path.GetFileName(file.FileName);
            // Blank names and the directory names "." and ".." return null, and callers then
            // answer 400.
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
                return null;
            return fileName;
        }

        /// <summary>
        /// 获取版本配置
        /// </summary>
        /// <param name="formCol"></param>
        [Login]
        [HttpPost]
        public void GetVerCfgsByPage(FormCollection formCol)
        {
            TableData<ModuleVersionCfg> dataTable = new TableData<ModuleVersionCfg>();
            // Same paging as GetUpgCfgByPage, but the total count comes back through the out
            // parameter of the chosen query.
            int startPos = int.Parse(formCol["start"]);
            string searchVal = formCol["search"];

            long cfgCnt = 0;
            List<ModuleVersionCfg> configs = null;
            if (searchVal == null || searchVal.Trim().Length == 0)
                configs = _verMgr.GetVersionConfigs(startPos, 100, out cfgCnt);
            else
                configs = _verMgr.SearchVersionConfigs(startPos, 100, searchVal, out cfgCnt);
            
            if (configs != null && configs.Count > 0)
            {
                // cfgCnt fills both totals, so the filtered and overall counts are reported as
                // equal.
                dataTable.recordsFiltered = dataTable.recordsTotal = cfgCnt;
                dataTable.data = configs;
            }
            
            Response.Write(dataTable.String2Json());
        }

        /// <summary>
        /// 删除版本配置
        /// </summary>
        [Login]
        [HttpPost]
        public void DeleteVersionConfigs()
        {
            AjaxResponse response = new AjaxResponse();
            // Starts at 500 and is raised to 200 once a list of names has been passed on for
            // deletion.
            response.StatusCode = 500;

            string versions = Request["verCfgs[]"];
            // A missing key gives null through ?.; a present but empty value splits into one empty
            // name.
            string[] verArr = versions?.Split(',');
            if (verArr != null && verArr.Length > 0)
            {
                _verMgr.DeleteVersionConfigs(verArr.ToList());
                response.StatusCode = 200;
                response.Message = ModuleLangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");

                string uid = (string)Session["UserId"];
                string user = (string)Session["User"];
                // The log records how many names were sent. For example, "a,b,c" logs "3".
                Modules.Log.OperateRecorder.AddLog(uid, user, "UM_MSG_DEL_FW", (verArr.Length).ToString());
            }

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 上传版本补丁包，目前为zip必须由bat驱动，传入的参数为每个文件的绝对路径
        /// </summary>
        /// <param name="file"></param>
        [Login]
        [HttpPost]
        public void UploadVersionPatch(HttpPostedFileBase file)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;

            if (file != null && file.ContentLength > 0)
            {
                string verTip = null;
                // ParsePatchFile returns null when the package is not accepted and sets verTip,
                // which is sent back as the message.
                ModuleVersionCfg newVersion = _verMgr.ParsePatchFile(file, out verTip);
                if (newVersion != null)
                {
                    // The return value of AddVersionConfig is not inspected; success is reported
                    // whenever parsing produced a config.
                    _verMgr.AddVersionConfig(newVersion);

                    response.StatusCode = 200;
                    response.Message = ModuleLangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");

                    // The operation log records the new version string under the current session
                    // user.
                    Modules.Log.OperateRecorder.AddLog((string)(Session["UserId"]), (string)(Session["User"]), "UM_MSG_UPDATE_FW", newVersion.Version);
                }
                else
                    response.Message = verTip;
            }
            else
                response.Message = ModuleLangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP");

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 获取最新版本的配置信息
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void GetLatestVersionConfig(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;

            // This action has no Login attribute; CheckVersion calls it over HTTP on the release
            // server.
            string currVersion = formCol["currVersion"];
            ModuleVersionCfg lastVerCfg = _verMgr.GetLatestVersionConfig(currVersion);
            if (lastVerCfg != null)
            {
                response.StatusCode = 200;
                // The config is serialized to JSON and placed inside the message, so the client
                // receives JSON nested in the AjaxResponse JSON.
                response.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(lastVerCfg);
            }
            else
                response.Message = ModuleLangHelper.GetLangByKey(null, "UM_TIP_VER_NEWLY");

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 检查版本
        /// </summary>
        /// <param name="formCol"></param>
        [Login]
        [HttpPost]
        public void CheckVersion(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;
            string currVersion = formCol["currVersion"];

            if(currVersion != null && currVersion.Trim().Length > 0)
            {
                // The form body is built by hand without URL encoding. For example, version 1.2.0
                // is sent as "currVersion=1.2.0".
                byte[] param = Encoding.UTF8.GetBytes("currVersion=" + currVersion);
                Maintain.VersionManagement.ReleaseManage releaseMgr = new Maintain.VersionManagement.ReleaseManage();
                Maintain.Update.TransferHelper transferHelper = new Maintain.Update.TransferHelper();
                // The request goes to the GetLatestVersionConfig action of the configured server;
                // when no response comes back, the status stays 500 with an empty message.
                System.Net.HttpWebResponse httpResponse = transferHelper.DoHttpRequest(releaseMgr.GetServerUrl() + "/zh-CN/Upgrade/GetLatestVersionConfig", param, null);
                System.IO.Stream contentStream = httpResponse != null ? httpResponse.GetResponseStream() : null;
                if(contentStream != null)
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(contentStream))
                    {
                        response.StatusCode = 200;
                        // The remote body, itself a serialized AjaxResponse, is passed through
                        // unchanged as this response's message.
                        response.Message = sr.ReadToEnd();
                    }
                }
            }
            else
                response.Message = ModuleLangHelper.GetLangByKey(null, "UM_TIP_INVALID_PARAM");

            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 升级
        /// </summary>
        /// <param name="formCol"></param>
        [Login]
        [HttpPost]
        public void UpgradeSystem(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;
            string downloadUrl = formCol["downloadUrl"];
            if (downloadUrl != null && downloadUrl.Trim().Length > 0)
            {
                // The key joins a fixed prefix with the current timestamp, so two requests with
                // the same timestamp would produce the same key.
                ProcessStatus upgradeStatus = new ProcessStatus("UpgradeSystem-" + Utils.TimeUtil.CurrentTimeStamp, "Upgrade_Request");
                _upgradeStatusMgr.AddStatus(upgradeStatus.Key, upgradeStatus);
                response.StatusCode = 200;
                // The new status, with its key, is returned at once while the work continues in
                // the background, so the client can follow it by key.
                response.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(upgradeStatus);

                string uid = Session["UserId"] as string;
                string user = Session["User"] as string;
                Modules.Log.OperateRecorder.AddLog(uid, user, "ST_MSG_UPG_SYS", null, null);

                // The task runs after this response is written and only uses values captured here,
                // not Session or Response. Its status moves from Downloading to System_Upgrade to
                // Done.
                System.Threading.Tasks.Task.Run(()=> {
                  try
                  {
                    System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(downloadUrl);
                    System.Net.HttpWebResponse httpResponse = (System.Net.HttpWebResponse)request.GetResponse();
                    _upgradeStatusMgr.UpdateStatus(upgradeStatus, "Upgrade_Patch_Downloading");
                    // The download always goes to one fixed upgTmp.zip in the application root,
                    // and any earlier copy is removed first.
                    string tmpFilePath = System.IO.Path.Combine(System.Web.HttpRuntime.AppDomainAppPath.ToString(), "upgTmp.zip");
                    if (System.IO.File.Exists(tmpFilePath))
                        System.IO.File.Delete(tmpFilePath);

                    using (System.IO.FileStream fs = System.IO.File.Create(tmpFilePath))
                    {
                        int pSize = 0;
                        // A 4096-byte buffer (256 * 16) is filled and written until Read returns 0
                        // at the end of the stream.
                        byte[] buffer = new byte[256 * 16];
                        using (System.IO.Stream stream = httpResponse != null ? httpResponse.GetResponseStream() : null)
                        {
                            while ((pSize = stream.Read(buffer, 0, buffer.Length)) != 0)
                                fs.Write(buffer, 0, pSize);
                        }
                    }

                    _upgradeStatusMgr.UpdateStatus(upgradeStatus, "Upgrade_System_Upgrade");
                    Maintain.Update.SystemUpdater systemUpdater = new Maintain.Update.SystemUpdater();
                    // The downloaded package is passed to SystemUpdater by path; Done is set only
                    // after Update returns without throwing.
                    systemUpdater.Update(tmpFilePath);

                    _upgradeStatusMgr.UpdateStatus(upgradeStatus, "Upgrade_Done");
                  }
                  catch (Exception)
                  {
                    // Any exception removes the status entry instead of recording a failed state,
                    // so the status can no longer be found by its key.
                    _upgradeStatusMgr.RemoveStatusByKey(upgradeStatus.Key);
                  }
                });
            }
            else
                response.Message = ModuleLangHelper.GetLangByKey(null, "UM_TIP_INVALID_PARAM");

            Response.Write(response.String2Json());
        }
    }
}
