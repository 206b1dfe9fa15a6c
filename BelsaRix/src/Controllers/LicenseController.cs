/*
 * Handles license activation and per-customer license management through MVC actions. An uploaded
 * license file is saved to the path ActivateHandler supplies and then checked, and the handler's
 * client code file can be downloaded. For each customer, a license is generated from an uploaded
 * key file into a Licenses directory resolved by FileModel. A LicenseProxy keeps matching records
 * that drive deletion, paging and Excel export. A record is linked to its file only by the name
 * built from customName, "License" and the ".dat" extension, so generation, download and deletion
 * must build that path the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Database.Entity.License;
using BelsaRix.Filters;
using BelsaRix.Maintain.Website;
using BelsaRix.Models;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Utils;

namespace BelsaRix.Controllers
{
    [Url]
    [Initialize]
    public class LicenseController : Controller
    {
        /// <summary>
        /// One proxy is created per controller instance and used by every action that reads or
        /// changes license records.
        /// </summary>
        private LicenseProxy _licenseProxy = null;

        public LicenseController()
        {
            _licenseProxy = new LicenseProxy();
        }

        /// <summary>
        /// 授权配置—License激活
        /// </summary>
        /// <returns></returns>
        [Login]
        public ActionResult License()
        {
            return View();
        }

        /// <summary>
        /// 上传License文件
        /// </summary>
        /// <param name="file">授权文件</param>
        [HttpPost, AllowAnonymous]
        public void Activate(HttpPostedFileBase file)
        {
            // Starts at 400, so a missing upload, an empty upload or a failed check all report
            // 400; only a passing CheckLicense sets 200.
            var ajaxResponse = new AjaxResponse() { StatusCode = 400 };
            if (file != null && file.ContentLength > 0)
            {
                var handler = new ActivateHandler();
                // The upload is written to the handler's license path before the check, so
                // CheckLicense reads the file that was just saved.
                file.SaveAs(handler.LicenseFile);
                if (handler.CheckLicense()) ajaxResponse.StatusCode = 200;
            }

            // The action returns void and writes the JSON body straight to the response.
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 下载客户端Code文件
        /// </summary>
        /// <returns></returns>
        [HttpGet, AllowAnonymous]
        public ActionResult DownloadClientCodeFile()
        {
            var handler = new ActivateHandler();
            var file = handler.ClientCodeFile;
            var fileInfo = new FileInfo(file);
            // A missing or zero-length file falls through to a localized failure message instead
            // of a download.
            if (fileInfo.Exists && fileInfo.Length > 0)
            {
                var extension = Path.GetExtension(file);
                var mimeType = FileUtil.GetMimeType(extension);
                // The timestamp is placed between the name and the extension, so a file x.dat is
                // downloaded as x-<stamp>.dat.
                var fileName = Path.GetFileNameWithoutExtension(file) + "-" + TimeUtil.CurrentTimeStamp +
                               extension;
                return File(file, mimeType, fileName);
            }
            return Content(LangHelper.GetLangByKey(null, "LM_PRI_KEY_DOWNLOAD_FAIL"));
        }

        /// <summary>
        /// 生成License文件
        /// </summary>
        /// <param name="privateKeyFile">特征码文件</param>
        /// <param name="formCol">参数</param>
        [HttpPost, Login]
        public void CreateLicenseFile(HttpPostedFileBase privateKeyFile, FormCollection formCol)
        {
            var ajaxResponse = new AjaxResponse()
                {StatusCode = 500, Controller = "License", Action = "CreateLicenseFile"};
            // This 500 response with the empty-customer message is sent unless generation
            // succeeds.
            ajaxResponse.Message = LangHelper.GetLangByKey(null, "LM_TIP_EMPTY_CUSTOM");

            var customName = formCol["customName"];
            var description = formCol["description"];
            if (customName != null && customName != string.Empty && privateKeyFile != null &&
                privateKeyFile.ContentLength > 0)
            {
                var fileModel = new FileModel(null, "Licenses");
                var privateKeyFilePath = fileModel.CurrentDir + Path.DirectorySeparatorChar + privateKeyFile.FileName;
                // Path.GetExtension returns ".dat", so a customer named Foo gives
                // <CurrentDir>/FooLicense.dat.
                var licenseFilePath = fileModel.CurrentDir + Path.DirectorySeparatorChar + customName + "License" +
                                      Path.GetExtension("RenviraLicense.dat");

                // The directory must exist before the key file is saved into it on the next step.
                if (!Directory.Exists(Path.GetDirectoryName(licenseFilePath)))
                    Directory.CreateDirectory(Path.GetDirectoryName(licenseFilePath));

                // The key file is stored under its uploaded file name in the same directory as the
                // license.
                privateKeyFile.SaveAs(privateKeyFilePath);

                var handler = new ActivateHandler();
                var isDo = handler.CreateLicenseFile(privateKeyFilePath, licenseFilePath);
                if (isDo)
                {
                    // Records are looked up by customer name. An existing record only gets a new
                    // description and time, so regenerating a license for the same name updates
                    // that record instead of adding another.
                    var license = _licenseProxy.GetLicenseByName(customName);
                    if (license == null)
                    {
                        license = new LicenseEntity
                        {
                            CustomName = customName,
                            Description = description,
                            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        };
                        _licenseProxy.AddLicense(license);
                    }
                    else
                    {
                        license.Description = description;
                        license.CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        _licenseProxy.UpdateLicense(license);
                    }
                    ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "LM_TIP_CREATE_DONE");
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LM_MSG_CREATE_DONE", customName);
                }

            }
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取License文件
        /// </summary>
        /// <param name="customName">客户名称</param>
        /// <returns></returns>
        [HttpGet, Login]
        public ActionResult GetCustomLicenseFile(string customName)
        {
            // A null or empty name returns the empty-customer text. Otherwise the path is built
            // the same way as in CreateLicenseFile.
            if (customName != null && customName != string.Empty)
            {
                var fileModel = new FileModel(null, "Licenses");
                var licenseFilePath = fileModel.CurrentDir + Path.DirectorySeparatorChar + customName + "License" +
                                      Path.GetExtension("RenviraLicense.dat");
                if (System.IO.File.Exists(licenseFilePath))
                {
                    var extension = Path.GetExtension(licenseFilePath);
                    var mimeType = FileUtil.GetMimeType(extension);
                    return File(licenseFilePath, mimeType, Path.GetFileName(licenseFilePath));
                }
                return Content(LangHelper.GetLangByKey(null, "LM_TIP_LIC_NOT_FOUND"));
            }
            return Content(LangHelper.GetLangByKey(null, "LM_TIP_EMPTY_CUSTOM"));
        }

        /// <summary>
        /// 删除License
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost, Login]
        public void DeleteLicense(FormCollection formCol)
        {
            var ajaxResponse = new AjaxResponse()
            {Controller = "License", Action = "DeleteLicense", StatusCode = 500};
            ajaxResponse.Message = LangHelper.GetLangByKey(null, "LM_TIP_EMPTY_LIC_ID");

            // The selected ids arrive as a single comma-separated form value under the key
            // "licenseIds[]".
            var licenseIds = Request["licenseIds[]"].Split(',');
            if (licenseIds != null && licenseIds.Count() > 0)
            {
                var licenses = _licenseProxy.GetLicenseByIds(licenseIds);
                if (licenses == null || licenses.Count == 0)
                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "LM_TIP_LIC_NOT_FOUND");
                else
                {
                    var fileModel = new FileModel(null, "Licenses");
                    // Files are removed only for records that were found. The record deletion
                    // below then receives every requested id.
                    foreach (var license in licenses)
                    {
                        var licenseFilePath = fileModel.CurrentDir + Path.DirectorySeparatorChar + license.CustomName +
                                              "License" +
                                              Path.GetExtension("RenviraLicense.dat");
                        // A missing file is skipped, so a record whose file is already gone can
                        // still be deleted.
                        if (System.IO.File.Exists(licenseFilePath))
                            System.IO.File.Delete(licenseFilePath);
                    }
                    _licenseProxy.DeleteLicenses(licenseIds.ToList());

                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "LM_MSG_DELETE_DONE");
                    ajaxResponse.StatusCode = 200;
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "LM_MSG_DELETE_DONE");
                }
            }
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 导出Excel
        /// </summary>
        [HttpGet, Login]
        public ActionResult LicenseExcelExport()
        {
            var licenseList = _licenseProxy.GetAllLicenses();
            if (licenseList != null && licenseList.Count > 0)
            {
                var fileModel = new FileModel(null, "Licenses");
                // Every export writes to the same License.xlsx path in the Licenses directory.
                var licenseFilePath = fileModel.CurrentDir + Path.DirectorySeparatorChar + "License.xlsx";
                var isFinish = new ExcelOperate().ExportExcel(GetDataTable(licenseList), licenseFilePath);
                if (isFinish)
                {
                    var extension = Path.GetExtension(licenseFilePath);
                    var mimeType = FileUtil.GetMimeType(extension);
                    return File(licenseFilePath, mimeType, Path.GetFileName(licenseFilePath));
                }
            }
            // Returned when there are no records or the export fails; MVC treats a null result as
            // an empty response.
            return null;
        }

        /// <summary>
        /// 获取客户列表
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost, Login]
        public void GetCustomLicenses(FormCollection formCol)
        {
            var tableData = new TableData<LicenseEntity>();
            var startRow = int.Parse(formCol["start"]);
            // Pages hold 100 rows and integer division drops the remainder, so start 250 gives
            // page 2. int.Parse throws if start is missing or not a number.
            var pageIndex = startRow/100;

            var search = formCol["search"];
            var orderField = formCol["order"];
            var orderType = formCol["orderType"];
            long totalNumber;
            var list = _licenseProxy.SearchLicenses(pageIndex, search, orderField, orderType, out totalNumber);
            // When the list is null or empty, the table keeps its default fields, so the totals
            // and data are left unset.
            if (list != null && list.Count > 0)
            {
                tableData.recordsFiltered = tableData.recordsTotal = totalNumber;
                tableData.data = list;
            }
            Response.Write(tableData.String2Json());
        }

        /// <summary>
        /// Builds one row per record under localized column headers. A null list returns null,
        /// which ExportExcel receives as is.
        /// </summary>
        private DataTable GetDataTable(List<LicenseEntity> licenseList)
        {
            if (licenseList == null) return null;
            string custooName = LangHelper.GetLangByKey(null, "LM_CUSTOM_NAME");
            string desc = LangHelper.GetLangByKey(null, "CS_DESC");
            string createTime = LangHelper.GetLangByKey(null, "CS_TIME");
            // The localized labels serve both as column names and as the keys used to fill each
            // row, so the same strings must be used in both places.
            string[] cols = { custooName, desc, createTime };
            var table = new DataTable();
            foreach (string t in cols)
            {
                table.Columns.Add(t, typeof(string));
            }

            foreach (var we in licenseList)
            {
                DataRow ro = table.NewRow();
                ro[custooName] = we.CustomName;
                ro[desc] = we.Description;
                ro[createTime] = we.CreateTime;
                table.Rows.Add(ro);
            }
            return table;
        }
    }

}
