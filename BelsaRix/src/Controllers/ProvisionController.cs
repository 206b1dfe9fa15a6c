/*
 * Serves the browser side of provisioning: named templates that hold lists of provision items,
 * per-MAC device provisions tied to a template, spreadsheet-based private provisioning, and the
 * editable page and parameter layout of a configuration UI template. Most POST actions return void
 * and write an AjaxResponse or TableData as JSON straight into the response, so the status the
 * client checks travels inside the body. Each request builds its proxies or handlers from the
 * session's UserId or from a template name, then makes its change. It records the change through
 * OperateRecorder with a message key and a subject string. Page and parameter actions resolve the
 * UI template name through the shared ProvisionSettings field and open a ConfigHandler for that
 * name; after a successful change they call CommonChange.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using System.Data.OleDb;
using System.Web.Script.Serialization;
using BelsaRix.Utils;
using BelsaRix.Modules.I18n;
using MiraLin.Entity.Provision;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Provision;
using MiraLin.Entity;
using MongoDB.Bson;
using BelsaRix.Models;
using BelsaRix.Modules.FileIO;
using BelsaRix.Filters;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Modules.Network;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// Identity comes from the Session keys User, UserId and PUser; casting a missing entry with
    /// (string) gives null rather than throwing, so an absent key reaches the proxies as a null id.
    /// </summary>
    [Initialize]
    [Url()]
    [Login]
    public class ProvisionController : Controller
    {
        /// <summary>
        /// Built once per controller instance and only used to turn the posted form into the UI
        /// template name for the page, parameter and import actions.
        /// </summary>
        private ProvisionSettings _provisionSettings = null;

        public ProvisionController()
        {
            _provisionSettings = new ProvisionSettings();
        }

        #region 创建模板
        /// <summary>
        /// Renders the screen for templates and provisions; the AJAX actions below set Action to
        /// "ProvisionTemp" so their responses point back at this view.
        /// </summary>
        [HttpGet]
        public ActionResult ProvisionTemp()
        {
            return View();
        }

        /// <summary>
        /// Creates a template only when no template with the posted name is found through the
        /// user's proxy; a duplicate name gets 500 with the localized PT_MSG_NAME_EXIST text and
        /// nothing is stored.
        /// </summary>
        [HttpPost]
        public void AddProvisionTemp(FormCollection formCol)
        {
            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";

            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            // The list is read from Request rather than formCol, so it may come from the query
            // string or the form; a JSON null or an empty array both end in the 500 below, which
            // carries no message.
            LinkedList<ProvisionItem> paramList = JsonConvert.DeserializeObject<LinkedList<ProvisionItem>>(Request["parameterList"]);

            if(paramList == null || paramList.Count == 0)
            {
                rsp.StatusCode = 500;
                Response.Write(rsp.String2Json());
                return;
            }

            string tempName = formCol["tempName"];
            string model = formCol["model"];

            ProvisionTempProxy provTempProxy = new ProvisionTempProxy(userId);
            // The name lookup decides the branch: null means create, any found record means
            // reject.
            ProvisionTempEntity provTemp = provTempProxy.GetProvisionTempByName(tempName);
            if (provTemp == null)
            {
                provTemp = new ProvisionTempEntity();
                provTemp.TempName = tempName;
                provTemp.Model = model;
                provTemp.OwnerId = userId;
                provTemp.CreateTime = TimeUtil.CurrentTime;
                provTemp.ProvisionList = paramList;

                provTempProxy.AddProvisionTemps(new List<ProvisionTempEntity> { provTemp });

                OperateRecorder.AddLog(userId, user, "PT_MSG_PT_ADD", provTemp.TempName, null);

                rsp.StatusCode = 200;
                // The stored entity is serialized with JavaScriptSerializer, not Json.NET, so the
                // client gets it back with whatever field names that serializer produces.
                rsp.Message = new JavaScriptSerializer().Serialize(provTemp);
            }
            else
            {
                rsp.StatusCode = 500;
                rsp.Message = LangHelper.GetLangByKey(null, "PT_MSG_NAME_EXIST", "");
            }       
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Replaces the whole item list of the template named by provTempId and saves it, then
        /// clears IsDirty on the provisions listed under that template and saves them in one batch
        /// call. The template is written before its provisions.
        /// </summary>
        [HttpPost]
        public void UpdateProvisionTemp(FormCollection formCol)
        {
            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";

            string user = (string)Session["User"];
            LinkedList<ProvisionItem> paramList = JsonConvert.DeserializeObject<LinkedList<ProvisionItem>>(Request["parameterList"]);

            if (paramList == null || paramList.Count == 0)
            {
                rsp.StatusCode = 500;
                Response.Write(rsp.String2Json());
                return;
            }

            string userId = (string)Session["UserId"];
            string provTempId = formCol["provTempId"];

            ProvisionProxy provProxy = new ProvisionProxy(userId);
            ProvisionTempProxy provTempProxy = new ProvisionTempProxy(userId);

            ProvisionTempEntity temp = provTempProxy.GetProvisionTemp(provTempId);
            // Only the item list changes; name, model, owner and creation time stay as loaded.
            temp.ProvisionList = paramList;

            provTempProxy.UpdateProvisionTemp(temp);

            // A null result skips the batch update; an empty list still reaches UpdateProvisions
            // with nothing to write.
            List<ProvisionEntity> prov = provProxy.GetProvisionsByParentId(temp.Id.ToString());
            if (prov != null)
            {
                foreach (ProvisionEntity p in prov)
                {
                    p.IsDirty = false;
                }
                provProxy.UpdateProvisions(prov);
            }

            OperateRecorder.AddLog(userId, user, "PT_MSG_PT_CHG", temp.TempName, null);

            rsp.StatusCode = 200;
            rsp.Message = new JavaScriptSerializer().Serialize(temp);
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Returns every template the user's proxy yields, serialized as one JSON array string in
        /// Message.
        /// </summary>
        [HttpPost]
        public void GetProvisionTemps()
        {
            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";

            string userId = (string)Session["UserId"];
            ProvisionTempProxy provTempProxy = new ProvisionTempProxy(userId);
            List<ProvisionTempEntity> temps = provTempProxy.GetProvisionTemps();
            // Only a null list counts as failure (400 with an empty message); an empty list is a
            // success whose Message is "[]".
            if (temps == null)
            {
                rsp.StatusCode = 400;
                rsp.Message = "";
            }
            else
            {
                rsp.StatusCode = 200;
                rsp.Message = new JavaScriptSerializer().Serialize(temps);
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Deletes the template and then the provisions belonging to it, logs the template name,
        /// and always answers 200.
        /// </summary>
        [HttpPost]
        public void DelProvisionTemp(FormCollection formCol)
        {
            string user = (string)Session["User"];

            string userId = (string)Session["UserId"];
            string provTempId = formCol["provTempId"];


            ProvisionTempProxy proTmpProxy = new ProvisionTempProxy(userId);
            ProvisionProxy proProxy = new ProvisionProxy(userId);
            // The template is read before the delete calls so its TempName is still available for
            // the log entry afterwards.
            ProvisionTempEntity provTempInfo = proTmpProxy.GetProvisionTemp(provTempId);
            proTmpProxy.DeleteProvisionTemps(new List<string> { provTempId });
            proProxy.DeleteProvisionsOfTemp(new List<string> { provTempId });

            OperateRecorder.AddLog(userId, user, "PT_MSG_PT_DEL", provTempInfo.TempName, null);

            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";
            rsp.StatusCode = 200;
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Copies config.txt from the PrivProvTemp folder to a per-user file, lets RegisterConfig
        /// provision that copy with the PUser and UserId session values, and sends it as a download
        /// on success. For user id "u7" the file is fastconfig-u7.txt. Every failure path writes
        /// the localized ST_MSG_NOT_FOUND_FILE text instead.
        /// </summary>
        [HttpGet]
        public ActionResult GetRegisterConfig()
        {
            FileModel configFile = new FileModel(null, "PrivProvTemp");
            string configFilePath = configFile.CurrentDir + "/config.txt";
            if (System.IO.File.Exists(configFilePath))
            {
                string userId = (string)Session["UserId"];
                string newConfigFile = "fastconfig-" + userId + ".txt";
                string newConfigFilePath = configFile.CurrentDir + "/" + newConfigFile;
                if (System.IO.File.Exists(newConfigFilePath))
                {
                    // File.Copy without the overwrite flag throws when the target exists, so an
                    // earlier copy for the same user is removed first.
                    System.IO.File.Delete(newConfigFilePath);
                }
                System.IO.File.Copy(configFilePath, newConfigFilePath);

                if (System.IO.File.Exists(newConfigFilePath))
                {
                    // RegisterConfig receives the per-user copy, and that copy is what gets
                    // downloaded; config.txt itself is only read by File.Copy.
                    RegisterConfig reConfig = new RegisterConfig(newConfigFilePath, (string)Session["PUser"], userId);
                    bool isSuc = reConfig.Provision();
                    if (isSuc)
                    {
                        string extension = Path.GetExtension(newConfigFilePath);
                        string mimeType = FileUtil.GetMimeType(extension);
                        return File(newConfigFilePath, mimeType, newConfigFile);
                    }
                    else
                    {
                        Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE", ""));
                    }
                }
                else
                {
                    Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE", ""));
                }
            }
            else
            {
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE", ""));
            }

            // A null ActionResult becomes an empty result in MVC, so the text written with
            // Response.Write above is the whole response body.
            return null;
        }

        /// <summary>
        /// Checks that PRIV_PROV_TEMP.xls exists, then has PrivateProvisionTempHandler produce a
        /// separate per-user sheet for the requested model and sends that file. The handler is
        /// given only the new file's path, not the template's path.
        /// </summary>
        [HttpGet]
        public ActionResult GetPrivProvTemp(string model)
        {
            FileModel privProvisionTempFile = new FileModel(null, "PrivProvTemp");
            string privProvisionTempPath = privProvisionTempFile.CurrentDir + "/PRIV_PROV_TEMP.xls";
            if (System.IO.File.Exists(privProvisionTempPath))
            {
                // The session id and a timestamp keep names apart between users and requests, e.g.
                // user "u7" gets priv-prov-u7-<stamp>.xls.
                string userTempFileName = "priv-prov-" + ((string)Session["UserId"]) + "-" + TimeUtil.CurrentTimeStamp + ".xls";
                string userTempFilePath = privProvisionTempFile.CurrentDir + "/" + userTempFileName;

                PrivateProvisionTempHandler handler = new PrivateProvisionTempHandler(userTempFilePath);
                // The sheet is generated with MaxSipLine set to 1 for any requested model.
                handler.MaxSipLine = 1;
                handler.Sync(model);

                string extension = Path.GetExtension(userTempFilePath);
                string mimeType = FileUtil.GetMimeType(extension);
                return File(userTempFilePath, mimeType, userTempFileName);
            }
            else
            {
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE", ""));
                return null;
            }
        }

        /// <summary>
        /// Accepts an uploaded .xls sheet, stores it under a random name and hands it to
        /// PrivateProvisionHandler with the target template id. The client gets no status: a
        /// missing file, a wrong extension and a processed upload all redirect to ProvisionTemp.
        /// </summary>
        [HttpPost]
        public ActionResult PrivProvUpload(FormCollection formCol, HttpPostedFileBase file)
        {
            if (file != null && file.ContentLength > 0)
            {
                string user = (string)Session["User"];
                string userId = (string)Session["UserId"];
                string provTempId = formCol["provTempId"];
                string fileName = Path.GetFileName(file.FileName);
                string extension = Path.GetExtension(fileName);
                // The comparison is case-sensitive, so a file ending in ".XLS" is turned away like
                // any other type.
                if (extension != ".xls")
                {
                    return RedirectToAction("ProvisionTemp", "Provision");
                }
                FileModel provisionTempFile = new FileModel(null, "PrivProvTemp");
                // Guid "N" format gives 32 hex digits without hyphens, so each upload gets its own
                // file; the Exists/Delete guard only matters if a name repeats.
                string provisionTempPath = provisionTempFile.CurrentDir + "/" + Guid.NewGuid().ToString("N") + extension;
                if (System.IO.File.Exists(provisionTempPath))
                    System.IO.File.Delete(provisionTempPath);
                file.SaveAs(provisionTempPath);

                PrivateProvisionHandler handler = new PrivateProvisionHandler(userId);
                handler.TempId = provTempId; 
                handler.Handle(provisionTempPath);
                // With exactly one device the log names its MAC; for any other count, zero
                // included, the subject is the count as text, e.g. 12 becomes "12".
                if (handler.Count == 1)
                    OperateRecorder.AddLog(userId, user, "PT_MSG_PRIV_PROV_ADD", handler.Mac, null);
                else
                    OperateRecorder.AddLog(userId, user, "PT_MSG_PRIV_PROV_ADD_MUL", handler.Count + "", null);
            }
            return RedirectToAction("ProvisionTemp", "Provision");
        }
        #endregion

        #region 创建设备配置模板
        /// <summary>
        /// Upserts a device provision keyed by the posted MAC: an unknown MAC creates a record
        /// owned by the user, a known one is updated in place and logged with the change key
        /// instead of the add key. An empty item list gives 500 with an empty message.
        /// </summary>
        [HttpPost]
        public void AddProvision(FormCollection formCol)
        {
            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";

            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            LinkedList<ProvisionItem> paramList = JsonConvert.DeserializeObject<LinkedList<ProvisionItem>>(Request["parameterList"]);
            if (paramList == null || paramList.Count == 0)
            {
                rsp.StatusCode = 500;
                rsp.Message = "";
                Response.Write(rsp.String2Json());
                return;
            }

            string mac = formCol["mac"];

            ProvisionProxy provProxy = new ProvisionProxy(userId);
            ProvisionEntity provInfo = provProxy.GetProvisionByMac(mac);
            // Update path keeps the stored Id, OwnerId and Mac, and replaces the template id, item
            // list, dirty flag and time.
            if (provInfo == null)
            {
                provInfo = new ProvisionEntity();
                provInfo.OwnerId = userId;
                provInfo.Mac = mac;
                provInfo.ProvisionTempId = formCol["provTempId"];
                provInfo.ProvisionList = paramList;
                provInfo.CreateTime = TimeUtil.CurrentTime;

                provProxy.AddProvisions(new List<ProvisionEntity> { provInfo });

                OperateRecorder.AddLog(userId, user, "PT_MSG_PRIV_PROV_ADD", provInfo.Mac, null);

                rsp.StatusCode = 200;
                rsp.Message = new JavaScriptSerializer().Serialize(provInfo);
            }
            else
            {
                provInfo.ProvisionTempId = formCol["provTempId"];
                provInfo.IsDirty = false;
                provInfo.ProvisionList = paramList;
                // CreateTime is overwritten on every save, so it holds the latest save time rather
                // than the first.
                provInfo.CreateTime = TimeUtil.CurrentTime;

                provProxy.UpdateProvision(provInfo);

                OperateRecorder.AddLog(userId, user, "PT_MSG_PRIV_PROV_CHG", provInfo.Mac, null);

                rsp.StatusCode = 200;
                rsp.Message = new JavaScriptSerializer().Serialize(provInfo);
            }

            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Overwrites a provision from the form alone without loading it first; an empty item list
        /// gives 400 here, while AddProvision answers 500 for the same case.
        /// </summary>
        [HttpPost]
        public void UpdateProvision(FormCollection formCol)
        {
            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";

            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            LinkedList<ProvisionItem> paramList = JsonConvert.DeserializeObject<LinkedList<ProvisionItem>>(Request["parameterList"]);
            if (paramList == null || paramList.Count == 0)
            {
                rsp.StatusCode = 400;
                rsp.Message = "";
                Response.Write(rsp.String2Json());
                return;
            }

            string mac = formCol["mac"];
            ProvisionEntity provInfo = new ProvisionEntity();
            // The MongoDB ObjectId string constructor expects 24 hex digits and throws on any
            // other provId. Fields not set below keep their ProvisionEntity defaults on the object
            // handed to UpdateProvision.
            provInfo.Id = new ObjectId(formCol["provId"]);
            provInfo.OwnerId = userId;
            provInfo.Mac = mac;
            provInfo.ProvisionTempId = formCol["provTempId"];
            provInfo.ProvisionList = paramList;
            provInfo.IsDirty = false;
            provInfo.CreateTime = TimeUtil.CurrentTime;

            ProvisionProxy provProxy = new ProvisionProxy(userId);
            provProxy.UpdateProvision(provInfo);

            OperateRecorder.AddLog(userId, user, "PT_MSG_PRIV_PROV_CHG", provInfo.Mac, null);

            rsp.StatusCode = 200;
            rsp.Message = new JavaScriptSerializer().Serialize(provInfo);
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Returns one page of a template's provisions in TableData form, listing plainly or
        /// filtering by search text and sorting by the posted order field and direction.
        /// </summary>
        [HttpPost]
        public void GetProvisionByPage(FormCollection formCol)
        {
            TableData<ProvisionEntity> result = new TableData<ProvisionEntity>();

            int start = int.Parse(formCol["start"]);
            // start is a row offset turned into a page number by integer division by 100: start 0
            // gives page 0, start 250 gives page 2. int.Parse throws when start is missing or not
            // a number.
            int page = start / 100;
            string search = formCol["search"];
            string parentId = formCol["parentId"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];

            long count = 0;
            List<ProvisionEntity> list = null;

            ProvisionProxy provisionProxy = new ProvisionProxy((string)Session["UserId"]);
            // A null, empty or whitespace-only search takes the plain listing.
            if (search == null || search.Trim().Length == 0)
                list = provisionProxy.GetProvisionsByParentId(parentId, page, order, orderType, out count);
            else
                list = provisionProxy.SearchProvisionsByParentId(parentId, search, page, order, orderType, out count);
            if (list != null && list.Count > 0)
            {
                // Both totals get the same count; an empty page leaves TableData's defaults in
                // place.
                result.recordsFiltered = result.recordsTotal = count;
                result.data = list;
            }

            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Looks up provisions for a set of MACs; the response stays at 500 unless at least one
        /// record is found.
        /// </summary>
        [HttpPost]
        public void GetProvisionByMacs(FormCollection formCol)
        {
            // A form key posted several times is read back as one comma-joined string, so "aa,bb"
            // becomes two MACs; a missing key gives null through the ?. operator.
            string[] macs = formCol["macs[]"]?.Split(',');
            AjaxResponse rsp = new AjaxResponse();
            rsp.StatusCode = 500;
            // Split always yields at least one element, so an empty posted value reaches the proxy
            // as a single empty MAC.
            if (macs != null && macs.Count() > 0)
            {
                ProvisionProxy provisionProxy = new ProvisionProxy((string)Session["UserId"]);
                List<ProvisionEntity> result = provisionProxy.GetProvisionByMacs(macs.ToList());
                if (result != null && result.Count > 0)
                {
                    rsp.StatusCode = 200;
                    rsp.Message = new JavaScriptSerializer().Serialize(result);
                }
            }

            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Deletes one provision by id and always answers 200; a log entry is written only when the
        /// record was found and has a MAC.
        /// </summary>
        [HttpPost]
        public void DelProvision(FormCollection formCol)
        {
            string provId = formCol["provId"];

            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            ProvisionProxy provisionProxy = new ProvisionProxy(userId);
            // Read before the delete so the MAC can still be logged afterwards.
            ProvisionEntity info = provisionProxy.GetProvisionById(provId);
            provisionProxy.DeleteProvisions(new List<string> { provId });
            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";
            rsp.StatusCode = 200;
            if (info != null && info.Mac != null)
            {
                OperateRecorder.AddLog(userId, user, "PT_MSG_PRIV_PROV_DEL", info.Mac, null);
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// Deletes any number of provisions in one call; an absent list gives 400 with the
        /// localized LG_MSG_EMPTY_LG text.
        /// </summary>
        [HttpPost]
        public void DelProvisions(FormCollection formCol)
        {
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            // Ids come from Request, so they may arrive in the query string or the form, joined by
            // commas when repeated.
            string[] provIds = Request["provIds[]"]?.Split(',');

            AjaxResponse rsp = new AjaxResponse();
            rsp.Controller = "Provision";
            rsp.Action = "ProvisionTemp";

            if (provIds != null && provIds.Length > 0)
            {
                ProvisionProxy provisionProxy = new ProvisionProxy(userId);
                // Only a single-id delete is logged, because that is the only case where the
                // record is fetched for its MAC; bulk deletes write no log entry.
                if (provIds.Length == 1)
                {
                    ProvisionEntity info = provisionProxy.GetProvisionById(provIds[0]);
                    if (info != null && info.Mac != null)
                    {
                        OperateRecorder.AddLog(userId, user, "PT_MSG_PRIV_PROV_DEL", info.Mac, null);
                    }
                }
                provisionProxy.DeleteProvisions(provIds.ToList());
                rsp.StatusCode = 200;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            else
            {
                rsp.StatusCode = 400;
                rsp.Message = LangHelper.GetLangByKey(null, "LG_MSG_EMPTY_LG", "");
            }

            Response.Write(rsp.String2Json());
        }

        #endregion

        /// <summary>
        /// Lists up to 100 pages of the UI template, starting at the posted offset; no pages gives
        /// 500 with no message.
        /// </summary>
        [HttpPost]
        public void GetPages(FormCollection formCol)
        {
            int start = int.Parse(formCol["start"]);
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);

            AjaxResponse rsp = new AjaxResponse();
            ConfigHandler handler = new ConfigHandler(provTmpName);
            // Unlike GetProvisionByPage, start is passed on as an offset, not divided into a page
            // number.
            List<Page> pageList = handler.GetPages(start, 100);
            if (pageList == null || pageList.Count == 0)
            {
                rsp.StatusCode = 500;
            }
            else
            {
                rsp.StatusCode = 200;
                rsp.Message = new JavaScriptSerializer().Serialize(pageList);
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 增加一个字段对象
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void AddPage(FormCollection formCol)
        {
            // The name is resolved from the form by ProvisionSettings; a null, empty or whitespace
            // template or page name gives 500 with DV_MSG_FAIL_OP and no change.
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);
            string pageName = formCol["pageName"];
            // bool.TryParse is case-insensitive, so "true" and "True" both count; a missing or
            // unparsable value leaves unique false.
            bool unique = false;
            bool.TryParse(formCol["unique"], out unique);

            AjaxResponse rsp = new AjaxResponse();
            if (provTmpName == null || provTmpName.Trim().Length == 0 || pageName == null || pageName.Trim().Length == 0)
            {
                rsp.StatusCode = 500;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }
            else
            {
                ConfigHandler handler = new ConfigHandler(provTmpName);
                handler.AddPage(pageName, unique);
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "PT_MSG_PAGE_ADD", pageName, null);

                // The log is written before the page is read back. CommonChange and serialization
                // run only if the page is found, otherwise the answer is still 200 with a null
                // Message.
                Page page = handler.GetPageByName(pageName);
                
                string data = null;
                if (page != null)
                {
                    handler.CommonChange();
                    data = new JavaScriptSerializer().Serialize(page);
                }
                rsp.StatusCode = 200;
                rsp.Message = data;
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 更新一个字段对象
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void UpdatePage(FormCollection formCol)
        {
            // Renames a page and sets its unique flag, with the same validation, log, read-back
            // and CommonChange rule as AddPage.
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);
            string oldPageName = formCol["oldPageName"];
            string newPageName = formCol["newPageName"];
            bool unique = false;
            bool.TryParse(formCol["unique"], out unique);

            AjaxResponse rsp = new AjaxResponse();
            if (provTmpName == null || provTmpName.Trim().Length == 0 || oldPageName == null || oldPageName.Trim().Length == 0 || newPageName == null || newPageName.Trim().Length == 0)
            {
                rsp.StatusCode = 500;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }
            else
            {
                ConfigHandler handler = new ConfigHandler(provTmpName);
                handler.UpdatePage(oldPageName, newPageName, unique);

                // The log subject holds both names, e.g. "Basic,Network" when Basic is renamed to
                // Network.
                string pageName = oldPageName + "," + newPageName;
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "PT_MSG_PAGE_MD", pageName, null);

                // The read-back uses the new name because the old one no longer identifies the
                // page after the update.
                Page page = handler.GetPageByName(newPageName);
                string data = null;
                if (page != null)
                {
                    handler.CommonChange();
                    data = new JavaScriptSerializer().Serialize(page);
                }
                rsp.StatusCode = 200;
                rsp.Message = data;
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 移除一个字段对象
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void RemovePage(FormCollection formCol)
        {
            // Removes a page after the same name validation as AddPage and answers with the
            // localized DV_MSG_DONE_OP text.
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);
            string pageName = formCol["pageName"];

            AjaxResponse rsp = new AjaxResponse();
            if (provTmpName == null || provTmpName.Trim().Length == 0 || pageName == null || pageName.Trim().Length == 0)
            {
                rsp.StatusCode = 500;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }
            else
            {
                ConfigHandler handler = new ConfigHandler(provTmpName);
                handler.RemovePage(pageName);
                // Nothing is read back here, so CommonChange runs unconditionally after the
                // removal.
                handler.CommonChange();
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "PT_MSG_PAGE_DEL", pageName, null);

                rsp.StatusCode = 200;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 获取指定配置界面下某页的参数列表
        /// </summary>
        public void GetParamsByPage(FormCollection formCol)
        {
            // Has no verb attribute, so MVC lets it answer any HTTP method. Returns up to 100
            // parameters of one page from the start offset, with the page's full parameter count
            // as both totals.
            int start = int.Parse(formCol["start"]);
            string pageName = formCol["pageName"];
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);

            TableData<Param> tableData = new TableData<Param>();

            ConfigHandler handler = new ConfigHandler(provTmpName);
            // start is an offset here too, not a page number.
            List<Param> paramList = handler.GetParamsByPage(start, 100, pageName);
            if (paramList != null && paramList.Count > 0)
            {
                // CountParams is queried only when the slice is non-empty; an empty slice leaves
                // TableData's defaults.
                tableData.recordsFiltered = tableData.recordsTotal = handler.CountParams(pageName);
                tableData.data = paramList;
            }

            Response.Write(tableData.String2Json());
        }

        /// <summary>
        /// 增加一个参数对象
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void AddParam(FormCollection formCol)
        {
            // The new parameter arrives as a JSON object in the param field and is deserialized
            // with Json.NET. A blank template or page name, or a null param, gives 500.
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);
            string pageName = formCol["pageName"];
            Param param = JsonConvert.DeserializeObject<Param>(formCol["param"]);

            AjaxResponse rsp = new AjaxResponse();
            if (provTmpName == null || provTmpName.Trim().Length == 0 || pageName == null || pageName.Trim().Length == 0 || param == null)
            {
                rsp.StatusCode = 500;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }
            else
            {
                ConfigHandler handler = new ConfigHandler(provTmpName);
                handler.AddParam(pageName, param);

                // The log subject pairs page and display name, e.g. "Network,Server Port".
                string paramName = pageName + "," + param.DisplayName;
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "PT_MSG_PARAM_ADD", paramName, null);

                // The read-back uses param.Name, not DisplayName, so the parameter is looked up by
                // its internal name.
                Param paramAdded = handler.GetParamByName(pageName, param.Name);

                string data = null;
                if (paramAdded != null)
                {
                    handler.CommonChange();
                    data = new JavaScriptSerializer().Serialize(paramAdded);
                }
                rsp.StatusCode = 200;
                rsp.Message = data;
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 更新一个参数对象
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void UpdateParam(FormCollection formCol)
        {
            // paramName identifies the existing parameter and param holds its replacement, which
            // may carry a different Name; all four inputs must be present.
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);
            string pageName = formCol["pageName"];
            string paramName = formCol["paramName"];
            Param param = JsonConvert.DeserializeObject<Param>(formCol["param"]);

            AjaxResponse rsp = new AjaxResponse();
            if (provTmpName == null || provTmpName.Trim().Length == 0 || pageName == null || pageName.Trim().Length == 0 || paramName == null || paramName.Trim().Length == 0 || param == null)
            {
                rsp.StatusCode = 500;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }
            else
            {
                ConfigHandler handler = new ConfigHandler(provTmpName);
                handler.UpdateParam(pageName, paramName, param);

                string param_Name = pageName + "," + paramName;
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "PT_MSG_PARAM_MD", param_Name, null);

                // The read-back uses the replacement's Name, so a renamed parameter is found under
                // its new name while the log keeps the old one.
                Param paramChanged = handler.GetParamByName(pageName, param.Name);

                string data = null;
                if (paramChanged != null)
                {
                    handler.CommonChange();
                    data = new JavaScriptSerializer().Serialize(paramChanged);
                }

                rsp.StatusCode = 200;
                rsp.Message = data;
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 移除一个参数对象
        /// </summary>
        /// <param name="formCol"></param>
        [HttpPost]
        public void RemoveParam(FormCollection formCol)
        {
            // Removes several parameters of one page in one request and calls CommonChange once
            // after all removals.
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);
            string pageName = formCol["pageName"];
            // A present but empty value still splits into one empty name, which passes the length
            // check and is passed to RemoveParam.
            string[] paramNames = Request["paramNames[]"]?.Split(',');

            AjaxResponse rsp = new AjaxResponse();
            if (provTmpName == null || provTmpName.Trim().Length == 0 || pageName == null || pageName.Trim().Length == 0 || paramNames == null || paramNames.Length == 0)
            {
                rsp.StatusCode = 500;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }
            else
            {
                ConfigHandler handler = new ConfigHandler(provTmpName);
                // Names are removed one at a time in posted order; a name that appears twice is
                // passed to RemoveParam twice.
                foreach (string paramName in paramNames)
                {
                    handler.RemoveParam(pageName, paramName);
                }
                handler.CommonChange();

                // The log records how many names were posted, not which ones, e.g. "Network,3".
                string paramName_ = pageName + "," + paramNames.Length;
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "PT_MSG_PARAM_DEL", paramName_, null);

                rsp.StatusCode = 200;
                rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 批量导入参数
        /// </summary>
        /// <param name="formCol"></param>
        /// <param name="file"></param>
        [HttpPost]
        public void ImportParams(FormCollection formCol, HttpPostedFileBase file)
        {
            // Imports a parameter layout from an uploaded .xml file into the resolved UI template
            // through ConfigHandler.AddModelTemplate.
            string user = (string)Session["User"];
            string userId = (string)Session["UserId"];
            string provTmpName = _provisionSettings.GetProvTmpName(formCol);

            AjaxResponse rsp = new AjaxResponse();
            // The failure status and message are preset and only overwritten on success, so any
            // input that fails a check returns this failure without a log entry.
            rsp.StatusCode = 500;
            rsp.Message = LangHelper.GetLangByKey(null, "PT_TIP_PARAM_IMPORT_FAIL", "");
            if (provTmpName != null && provTmpName.Trim().Length > 0 && file != null && file.ContentLength > 0)
            {
                string fileName = Path.GetFileName(file.FileName);
                string extension = Path.GetExtension(fileName);
                if (extension == ".xml")
                {
                    FileModel provisionUiTmpFile = new FileModel(null, "ProvisionUiTmps");
                    string tempName = provTmpName + "_Temp";
                    // The upload is saved next to the UI templates as <name>_Temp.xml, e.g.
                    // "ModelA_Temp.xml", replacing an earlier import for the same template.
                    string provisionUiTmpPath = provisionUiTmpFile.CurrentDir + "/" + tempName + ".xml";
                    if (System.IO.File.Exists(provisionUiTmpPath))
                        System.IO.File.Delete(provisionUiTmpPath);
                    file.SaveAs(provisionUiTmpPath);

                    ConfigHandler handler = new ConfigHandler(provTmpName);
                    // Both the success and the failure of AddModelTemplate are logged, each under
                    // the same key as the message sent back.
                    if (handler.AddModelTemplate(provisionUiTmpPath))
                    {
                        rsp.StatusCode = 200;
                        rsp.Message = LangHelper.GetLangByKey(null, "PT_TIP_PARAM_IMPORT_SUC", "");
                        OperateRecorder.AddLog(userId, user, "PT_TIP_PARAM_IMPORT_SUC", null, null);

                    }
                    else
                    {
                        OperateRecorder.AddLog(userId, user, "PT_TIP_PARAM_IMPORT_FAIL", null, null);
                    }
                }
            }
            Response.Write(rsp.String2Json());
        }

        /// <summary>
        /// 下载配置文件
        /// </summary>
        [HttpGet]
        public FileResult DownLoadParams(string model ,string type)
        {
            // Sends a file from the ProvisionUiTmps folder. model and type are joined with no
            // separator, so model "ModelA" and type ".xml" ask FileModel.GetFilePath for
            // "ModelA.xml"; the file's own name is used for the download.
            if (model != null && model != string.Empty && type != null && type != string.Empty)
            {
                FileModel fileModel = new FileModel(null, "ProvisionUiTmps");
                // An empty or null model or type skips the lookup and falls through to the failure
                // JSON.
                string path = fileModel.GetFilePath( model + type);
                if (System.IO.File.Exists(path))
                {
                    string extension = Path.GetExtension(path);
                    string mimeType = FileUtil.GetMimeType(extension);
                    return File(path, mimeType, Path.GetFileName(path));
                }
            }
            AjaxResponse rsp = new AjaxResponse();
            rsp.StatusCode = 500;
            rsp.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            Response.Write(rsp.String2Json());
            // A null FileResult is turned into an empty result by MVC, so the JSON written above
            // is the whole response.
            return null;
        }

        /// <summary>
        /// 获得TR069推荐配置值
        /// </summary>
        [HttpPost]
        public void GetDefaultTr069Values()
        {
            // Builds the suggested TR-069 ManagementServer settings as a ParameterValueStructList
            // and sends them serialized by its Write method. Each entry pairs a parameter path and
            // value with a type string that matches the value given, e.g. true with "boolean" and
            // 3478 with "unsignedInt".
            ParameterValueStructList parameters  = new  ParameterValueStructList();
            //开启用户端周期性上报数据
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.PeriodicInformEnable", true, "boolean"));
            //配置管理服务器ACS地址为面板机上的dmserver程序运行地址
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.URL", "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/zh-CN/Acs/Index", "string"));

            //用户名设置为当前登录面板的用户名
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.Username", (string)Session["PUser"], "string"));
            //密码设置为当前登录面板的用户名加密
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.Password", HttpAuthorizeAttribute.Encrypt((string)Session["PUser"]), "string"));
            //StunServer地址为当前面板地址
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.STUNServerAddress", NetworkUtil.GetDomain(), "string"));
            //开启用户端STUN功能
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.STUNEnable", true, "boolean"));
            //STUN端口号默认3478
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.STUNServerPort", 3478, "unsignedInt"));
            //连接请求services服务器用户名
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.ConnectionRequestUsername", "dps", "string"));
            //连接请求services服务器密码
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.ConnectionRequestPassword", "<connection-request-password>", "string"));
            //周期性上报间隔（频率）默认60秒
            parameters.Add(new ParameterValueStruct("InternetGatewayDevice.ManagementServer.PeriodicInformInterval", 60, "int"));

            // Always answers 200; the URL, username and STUN address come from NetworkUtil and the
            // PUser session value at call time.
            AjaxResponse result = new AjaxResponse();
            result.StatusCode = 200;
            result.Message = parameters.Write();
            Response.Write(result.String2Json());
        }

    }
}
