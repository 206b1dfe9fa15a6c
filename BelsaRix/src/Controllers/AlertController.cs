/*
 * Serves the alert page and the AJAX endpoints behind it: overdue alert files (list, download,
 * delete), paged alert queries, deleting and clearing alerts, ringing counts and devices, and
 * per-user alert notification settings. Most actions return nothing and write JSON straight to
 * Response from an AjaxResponse or TableData object. Each request reads "User" and "UserId" from
 * the session and builds a fresh proxy or OverdueLogModel scoped to that user. Actions that change
 * data also write an OperateRecorder entry keyed by a message key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.Log;
using Newtonsoft.Json;
using BelsaRix.Utils;
using MiraLin.Entity.Log;
using System.IO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.FileIO;
using MiraLin.Utils;
using System.Web.Script.Serialization;
using BelsaRix.Modules.Mail;
using MiraLin.Entity.Device;

namespace BelsaRix.Controllers
{
    [Url]
    [Login]
    [Initialize]
    public class AlertController : Controller
    {
        public AlertController()
        {
        }

        public ActionResult Alert()
        { 
            return View();
        }

        [HttpPost]
        public void GetOverdueAlertByDate(FormCollection formCol)
        {
            AjaxResponse ajax = new AjaxResponse();
            ajax.Controller = "Alert";
            ajax.Action = "Alert";
            // int.Parse throws when "skip" is missing or not an integer, so the request fails
            // before the model is queried.
            int skip = int.Parse(formCol["skip"]);
            OverdueLogModel overdue = new OverdueLogModel(Session["User"] as string,Session["UserId"] as string,OverdueLogType.ALERT);
            var resultList = overdue.Skip(skip);
            if (resultList != null && resultList.Count > 0)
            {
                ajax.StatusCode = 200;
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                ajax.Message = serializer.Serialize(resultList);
            }
            else
            {
                // A null result and an empty page both give status 500 with no message.
                ajax.StatusCode = 500;
            }
            Response.Write(ajax.String2Json());
        }

        [HttpGet]
        public ActionResult DownloadOverdueAlert(FormCollection formCol)
        {
            string url = null;
            try
            {
                // Takes everything after the first '=' in the raw query, whatever the parameter is
                // named. For example "?file=a%2Fb.log" gives "a%2Fb.log", which is decoded to
                // "a/b.log" below. With no '=', IndexOf gives -1, so the whole query, including
                // its leading '?', is used.
                url = Request.Url.Query.Substring(Request.Url.Query.IndexOf("=") + 1);
            }
            catch
            {
                Response.Write(LangHelper.GetLangByKey(null, "DV_MSG_LOSS_ARGS"));
                return null;
            }
            url = HttpUtility.UrlDecode(url);
            OverdueLogModel overdue = new OverdueLogModel(Session["User"] as string,Session["UserId"] as string,OverdueLogType.ALERT);
            // The model maps the decoded value to a file path for this user before the existence
            // check.
            url = overdue.GetFilePath(url);
            if (System.IO.File.Exists(url))
            {
                string extension = System.IO.Path.GetExtension(url);
                string mime = FileUtil.GetMimeType(extension);
                // The MIME type comes from the file extension, and the download name is the bare
                // file name with no directories.
                return File(url, mime, System.IO.Path.GetFileName(url));
            }
            else
            {
                // The path is HTML-encoded because it is written straight into the response body.
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE") + HttpUtility.HtmlEncode(url));
                return null;
            }
        }

        [HttpPost]
        public void DeleteOverdueAlert(FormCollection formCol)
        {
            AjaxResponse ajax = new AjaxResponse();
            ajax.Controller = "Alert";
            ajax.Action = "Alert";
            string fileUrl = formCol["file"];
            OverdueLogModel overdue = new OverdueLogModel(Session["User"] as string, Session["UserId"] as string, OverdueLogType.ALERT);
            overdue.DeleteFile(fileUrl);
            // Status 200 and the done message are set without checking whether DeleteFile removed
            // anything.
            ajax.StatusCode = 200;
            ajax.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            Response.Write(ajax.String2Json());
        }

        /// <summary>
        /// 根据日期查询警报
        /// </summary>
        /// <param name="formCol">
        ///     date: 日期
        /// </param>
        [HttpPost]
        public void GetAlertByPage(FormCollection formCol)
        {
            TableData<AlertEntity> tableData = new TableData<AlertEntity>();
            int start = int.Parse(formCol["start"]);
            // Integer division turns a row offset into a fixed 100-row page. For example, start
            // 250 gives page 2, and any start from 0 to 99 gives page 0.
            int page = start / 100;
            string search = formCol["search"];
            string column = formCol["order"];
            string orderType = formCol["orderType"];
            string date = formCol["date"];
            string mac = formCol["mac"];
            string startTime = formCol["startTime"];
            string endTime = formCol["endTime"];
            string warnType = formCol["warnType"];
            string alertLevel = formCol["alertLevel"];
            string isClear = formCol["isClear"];
            // Null filters become empty strings so the proxy calls below always get non-null date,
            // mac and search values.
            date = date == null ? string.Empty : date;
            mac = mac == null ? string.Empty : mac;
            search = search == null ? string.Empty : search;
            List<AlertEntity> alertList = null;
            AlertProxy ap = new AlertProxy(Session["UserId"] as string);
            // The same GetSearchQuery arguments feed both the list call and the count call, so the
            // count matches the rows returned.
            if (search == null || search.Trim().Length == 0)
                alertList = ap.GetAlerts(page,column,orderType,date,mac,ap.GetSearchQuery(warnType,alertLevel,isClear,startTime,endTime));
            else
                alertList = ap.SearchAlerts(page, search, column, orderType, date, mac,ap.GetSearchQuery(warnType,alertLevel,isClear,startTime,endTime));
            if (alertList != null && alertList.Count > 0)
            {
                // recordsTotal and recordsFiltered get the same filtered count. When no rows come
                // back, tableData is written with its default values.
                tableData.recordsFiltered = tableData.recordsTotal = ap.CountAlert(search, date, mac,ap.GetSearchQuery(warnType,alertLevel,isClear,startTime,endTime));
                tableData.data = alertList;
            }
            Response.Write(tableData.String2Json());
        }

        /// <summary>
        /// 删除警报
        /// </summary>
        [HttpPost]
        public void DeleteAlerts()
        {
            // When a key is posted more than once, the request collection joins its values with
            // commas. For example "alertIds[]=a&alertIds[]=b" reads as "a,b" and splits to
            // ["a","b"].
            string rawIds = Request["alertIds[]"];
            string[] alertIds = rawIds == null ? null : rawIds.Split(new char[] { ',' });
            AjaxResponse ajax = new AjaxResponse();
            ajax.Controller = "Alert";
            ajax.Action = "Alert";
            if (alertIds != null && alertIds.Length > 0)
            {
                AlertProxy ap = new AlertProxy(Session["UserId"] as string);
                ap.DeleteAlerts(alertIds.ToList());
                // The log stores how many ids were submitted, not how many alerts were deleted.
                OperateRecorder.AddLog(Session["UserId"] as string,Session["User"] as string, "AT_MSG_DEL", alertIds.Length + "");
                ajax.StatusCode = 200;
                ajax.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                ajax.StatusCode = 500;
                ajax.Message = LangHelper.GetLangByKey(null, "AT_MSG_EMPTY_ALERT");
            }
            Response.Write(ajax.String2Json());
        }

        /// <summary>
        /// 解除警报
        /// </summary>
        [HttpPost]
        public void UnbindAlerts()
        {
            string rawIds = Request["alertIds[]"];
            string[] alertIds = rawIds == null ? null : rawIds.Split(new char[] { ',' });
            AjaxResponse ajax = new AjaxResponse();
            ajax.Controller = "Alert";
            ajax.Action = "Alert";
            if (alertIds != null && alertIds.Length > 0)
            {
                AlertProxy alertProxy = new AlertProxy(Session["UserId"] as string);
                List<AlertEntity> alerts = new List<AlertEntity>();
                foreach (string alertId in alertIds)
                {
                    AlertEntity alert = alertProxy.GetAlert(alertId);
                    // Only alerts that exist and are not yet cleared are changed. Clearing an
                    // alert a second time leaves its first UnbindTime in place.
                    if(alert!=null && !alert.IsClear)
                    {
                        alert.IsClear = true;
                        // UnbindTime is the server's local time stored as a formatted string, not
                        // as a DateTime.
                        alert.UnbindTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        alerts.Add(alert);
                    }
                }
                // UpdateAlerts runs only when at least one alert changed. The log entry below
                // still counts every submitted id, including ones that were skipped.
                if (alerts.Count > 0)
                    alertProxy.UpdateAlerts(alerts);
                //操作记录
                OperateRecorder.AddLog(Session["UserId"] as string,Session["User"] as string, "AT_MSG_UNBIND", alertIds.Length + "");
                ajax.StatusCode = 200;
                ajax.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                ajax.StatusCode = 500;
                ajax.Message = LangHelper.GetLangByKey(null, "AT_MSG_EMPTY_ALERT");
            }
            Response.Write(ajax.String2Json());
        }

        [HttpPost]
        public void CountRingingAlert(FormCollection formCol)
        {
            AjaxResponse ajax = new AjaxResponse();
            AlertProxy alertProxy = new AlertProxy(Session["UserId"] as string);
            // The count is taken for TimeUtil.Today and sent back as text in Message, with status
            // 200 even when it is zero.
            long countWarn = alertProxy.CountRingingAlert(TimeUtil.Today);
            ajax.StatusCode = 200;
            ajax.Message = countWarn.ToString();
            Response.Write(ajax.String2Json());
        }

        [HttpPost]
        public void GetRingingDevice(FormCollection formCol)
        {
            //查询设备
            int page = int.Parse(formCol["page"]);//分页
            string UserId = Session["UserId"] as string;//用户Id
            AjaxResponse ajax = new AjaxResponse();
            DeviceUtils du = new DeviceUtils();
            // Page size is fixed at 100 devices per page.
            List<DeviceEntity> devices = du.GetRingingDevices(page,100, UserId);
            if(devices == null || devices.Count == 0)
            {
                ajax.StatusCode = 500;
            }
            else
            {
                ajax.StatusCode = 200;
                ajax.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(devices);
            }
            Response.Write(ajax.String2Json());
        }

        [HttpPost]
        public void GetAlertTypeList(FormCollection formCol)
        {
            AjaxResponse ajaxResponse = new AjaxResponse();
            // This response reports Home/Setting, not Alert.
            ajaxResponse.Controller = "Home";
            ajaxResponse.Action = "Setting";
            string userId = Session["UserId"] as string;

            AlertNotifyProxy alertNotifyProxy = new AlertNotifyProxy();
            AlertNotifyEntity alertNotifyEntity = alertNotifyProxy.GetAlertNotifyByOwnerId(userId);
            MailSettings mailSetting = new MailSettings();
            // A user with no saved settings gets the defaults from MailSettings. They are only
            // returned here and are not stored until SetAlertTypeList runs.
            if (alertNotifyEntity == null)
            {
                alertNotifyEntity = new AlertNotifyEntity();
                alertNotifyEntity.OwnerId = userId;
                alertNotifyEntity.NotifyList = mailSetting.DefaultAlertNotifys;
            }
            else
            {
                // A saved list is passed through CompareFill before it is translated and returned.
                mailSetting.CompareFill(alertNotifyEntity.NotifyList);
            }
            // Translation is applied to the entity in both branches, just before it is serialized.
            mailSetting.AlertNotifyTranslate(alertNotifyEntity);
            ajaxResponse.StatusCode = 200;
            ajaxResponse.Message = new JavaScriptSerializer().Serialize(alertNotifyEntity);
            Response.Write(ajaxResponse.String2Json());
        }

        [HttpPost]
        public void SetAlertTypeList()
        {
            string sAlerTypeList = null;
            // The request body is read raw as a JSON array of AlertNotify objects, not as form
            // fields.
            using (StreamReader sr = new StreamReader(Request.InputStream))
            {
                sAlerTypeList = sr.ReadToEnd();
            }
            // An empty body saves nothing but still gets the status 200 done response below.
            if (sAlerTypeList != null && sAlerTypeList.Length > 0)
            {
                string user = Session["User"] as string;
                string userId = Session["UserId"] as string;
                // JsonConvert throws on malformed JSON, so the request fails before anything is
                // saved.
                List<AlertNotify> notifyList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<AlertNotify>>(sAlerTypeList);
                AlertNotifyProxy alertNotifyProxy = new AlertNotifyProxy();
                AlertNotifyEntity alertNotifyEntity = alertNotifyProxy.GetAlertNotifyByOwnerId(userId);
                // The posted list replaces the whole NotifyList. A new entity is added the first
                // time, and the existing one is updated after that.
                if (alertNotifyEntity == null)
                {
                    alertNotifyEntity = new AlertNotifyEntity();
                    alertNotifyEntity.OwnerId = userId;
                    alertNotifyEntity.NotifyList = notifyList;
                    alertNotifyProxy.AddAlertNotify(new List<AlertNotifyEntity>() { alertNotifyEntity });
                }
                else
                {
                    alertNotifyEntity.NotifyList = notifyList;
                    alertNotifyProxy.UpdateAlertNotifys(new List<AlertNotifyEntity>() { alertNotifyEntity });
                }
                OperateRecorder.AddLog(userId, user, "AT_MSG_ALERT_NOTIFY_SETTING");
            }
            //输出结果
            AjaxResponse ajax = new AjaxResponse();
            ajax.StatusCode = 200;
            ajax.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            Response.Write(ajax.String2Json());
        }
    }
}
