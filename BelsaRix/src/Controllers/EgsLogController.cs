/*
 * Serves the door-opening log pages as JSON and file endpoints, scoped by the session's UserId and
 * User values. Current logs are listed, searched and deleted through EgsLogProxy. Page numbers
 * come from the grid's row offset, and counts are returned in a TableData wrapper. Card filters
 * given by index are first resolved to a card ID through CardRelProxy. Overdue logs kept as files
 * are listed, downloaded and deleted through OverdueLogModel, with each file name checked by
 * IsPlainFileName first. ExcelExport pages through every matching log, builds a localized
 * DataTable and returns it as an .xlsx download, and each deleting or exporting action also writes
 * an operation record.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Utils;
using MiraLin.Entity.Card;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// Actions read Session["UserId"] and Session["User"] with "as string", which yields null when
    /// the value is absent or not a string.
    /// </summary>
    [Initialize, Url, Login]
    public class EgsLogController : Controller
    {
        MiraLin.Entity.Device.DeviceProxy _devProxy = null;

        public EgsLogController()
        {
            _devProxy = new MiraLin.Entity.Device.DeviceProxy();
        }

        // GET: EgsLog
        public ActionResult EgsLog()
        {
            return View();
        }

        #region 开门日志管理
        /// <summary>
        /// Returns one batch of overdue log entries starting at the form's skip offset; a missing
        /// or non-numeric skip makes int.Parse throw. A null or empty batch replies 500 with no
        /// message.
        /// </summary>
        [HttpPost]
        public void GetOverdueEgsLogByDate(FormCollection formCol)
        {
            AjaxResponse res = new AjaxResponse();
            res.Controller = "EgsLog";
            res.Action = "EgsLog";

            int skip = int.Parse(formCol["skip"]);
            OverdueLogModel logModel = new OverdueLogModel(Session["User"] as string, Session["UserId"] as string, OverdueLogType.EGS_LOG);
            var logList = logModel.Skip(skip);

            if (logList != null && logList.Count > 0)
            {
                res.StatusCode = 200;
                // The list is serialized to a JSON string and then embedded as Message, so the
                // client has to parse Message a second time.
                res.Message = new JavaScriptSerializer().Serialize(logList);
            }
            else
            {
                res.StatusCode = 500;
            }

            Response.Write(res.String2Json());
        }

        [HttpGet]
        public ActionResult DownloadOverdueEgsLog(FormCollection formCol)
        {
            string fileName = null;
            try
            {
                // Everything after the first '=' is taken, so "?file=a.xlsx" gives "a.xlsx" while
                // "?f=a&x=1" gives "a&x=1"; with no '=' at all IndexOf returns -1 and the whole
                // query string is used.
                fileName = Request.Url.Query.Substring(Request.Url.Query.IndexOf("=") + 1);
            }
            catch
            {
                Response.Write(LangHelper.GetLangByKey(null, "DV_MSG_LOSS_ARGS", ""));
                return null;
            }


            // Decoding happens before the name check, so encoded separators such as %2F are seen
            // by IsPlainFileName.
            fileName = HttpUtility.UrlDecode(fileName);
            if (!IsPlainFileName(fileName))
            {
                // The name is HTML-encoded because it is written straight into the response body.
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE", "") + HttpUtility.HtmlEncode(fileName));
                return null;
            }
            OverdueLogModel logModel = new OverdueLogModel(Session["User"] as string, Session["UserId"] as string, OverdueLogType.EGS_LOG);
            // Only a bare file name reaches GetFilePath, and its result is the path used both for
            // the existence check and for the download.
            fileName = logModel.GetFilePath(fileName);

            if (System.IO.File.Exists(fileName))
            {
                string extension = Path.GetExtension(fileName);
                string mime = FileUtil.GetMimeType(extension);
                return File(fileName, mime, Path.GetFileName(fileName));
            }
            else
            {
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE", "") + HttpUtility.HtmlEncode(fileName));
                return null;
            }
        }

        /// <summary>
        /// Replies 200 with the done message whether or not the name passes the check.
        /// </summary>
        [HttpPost]
        public void DeleteOverdueEgsLog(FormCollection formCol)
        {
            AjaxResponse res = new AjaxResponse();
            res.Controller = "EgsLog";
            res.Action = "EgsLog";

            string file = formCol["file"];

            if (IsPlainFileName(file))
            {
                OverdueLogModel logModel = new OverdueLogModel(Session["User"] as string, Session["UserId"] as string, OverdueLogType.EGS_LOG);
                logModel.DeleteFile(file);
            }

            res.StatusCode = 200;
            res.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");

            Response.Write(res.String2Json());
        }

        /// <summary>
        /// Accepts only a non-empty bare name: no invalid file-name characters, not "." or "..",
        /// and unchanged by Path.GetFileName. So "logs/a.txt" and "..\a.txt" are rejected while
        /// "a.txt" passes.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            return name != "." && name != ".." && name == Path.GetFileName(name);
        }
        #endregion

        #region 开门日志查看
        /// <summary>
        /// Lists one page of logs for a single device MAC, using GetEgsLogsByMac for a blank search
        /// and SearchEgsLogsByMac otherwise.
        /// </summary>
        [HttpPost]
        public void GetEgsLogs(FormCollection formCol)
        {
            TableData<EgsLogEntity> td = new TableData<EgsLogEntity>();

            int start = int.Parse(formCol["start"]);
            // The grid sends a row offset, and integer division by 100 maps it to a page, so
            // offsets 200 through 299 all give page 2.
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string mac = formCol["mac"];
            string orderType = formCol["orderType"];

            string userId = Session["UserId"] as string;

            List<EgsLogEntity> egsLogList = null;
            var egsLogProxy = new EgsLogProxy(userId);
            if (search == null || search.Trim().Length == 0)
                egsLogList = egsLogProxy.GetEgsLogsByMac(mac, page, order, orderType);
            else
                egsLogList = egsLogProxy.SearchEgsLogsByMac(mac, page, search, order, orderType);

            if (egsLogList != null && egsLogList.Count > 0)
            {
                // The total is counted only when the page has rows, with the same mac and search.
                // Otherwise the counts and data keep TableData's defaults.
                td.recordsFiltered = td.recordsTotal = egsLogProxy.CountEgsLogsByMac(mac, search);
                td.data = egsLogList;
            }

            Response.Write(td.String2Json());
        }

        /// <summary>
        /// Filtered search by card, device MAC and time range, where the count comes back through
        /// the proxy's out parameter rather than a separate count query.
        /// </summary>
        [HttpPost]
        public void SearchLogs(FormCollection formCol)
        {
            TableData<EgsLogEntity> td = new TableData<EgsLogEntity>();

            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string addrId = formCol["addrId"];
            string devMac = formCol["devMac"];
            string cardIdx = formCol["cardIdx"];
            string cardId = formCol["cardId"];
            string timeStart = formCol["timeStart"];
            string timeEnd = formCol["timeEnd"];

            string userId = Session["UserId"] as string;
            // A non-blank cardId wins. Only when it is blank is cardIdx looked up, and if no
            // relation matches, cardId stays as received.
            if (cardId == null || cardId.Trim().Length == 0)
            {
                if (cardIdx != null && cardIdx.Trim().Length > 0)
                {
                    var cardRelProxy = new CardRelProxy(userId);
                    var cardRel = cardRelProxy.GetCardRelByCardIdx(cardIdx);
                    if (cardRel != null) cardId = cardRel.CardId;
                }
            }

            EgsLogProxy egsLogProxy = new EgsLogProxy(userId);

            List<EgsLogEntity> egsLogList = null;
            long count = 0;
            // Both branches pass the same filters, and the free-text search only decides which
            // proxy method runs.
            if (search != null && search.Trim().Length > 0)
                egsLogList = egsLogProxy.SearchEgsLogs(page, search, order, orderType, cardId, devMac, timeStart, timeEnd, out count);
            else
                egsLogList = egsLogProxy.GetEgsLogs(page, order, orderType, cardId, devMac, timeStart, timeEnd, out count);

            if (egsLogList != null && egsLogList.Count > 0)
            {
                td.recordsFiltered = td.recordsTotal = count;
                td.data = egsLogList;
            }

            Response.Write(td.String2Json());
        }

        [HttpPost]
        public void DeleteEgsLogs()
        {
            // A missing egsLogIds[] gives the 400 branch below. Split never returns an empty
            // array, so an empty value sends one empty ID.
            string[] ids = Request["egsLogIds[]"]?.Split(',');

            AjaxResponse res = new AjaxResponse();
            res.Controller = "EgsLog";
            res.Action = "EgsLog";

            if (ids != null && ids.Length > 0)
            {
                string user = Session["User"] as string;
                string userId = Session["UserId"] as string;
                EgsLogProxy egsLogProxy = new EgsLogProxy(userId);
                egsLogProxy.DeleteLogs(ids.ToList());

                // The operation record stores the number of IDs sent, not a count of rows actually
                // deleted.
                OperateRecorder.AddLog(userId, user, "EL_MSG_DEL", ids.Length + "");

                res.StatusCode = 200;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            else
            {
                res.StatusCode = 400;
                res.Message = LangHelper.GetLangByKey(null, "EL_MSG_EMPTY_EL", "");
            }

            Response.Write(res.String2Json());
        }

        /// <summary>
        /// Calls Clear on an EgsLogProxy built for the session user, then always replies 200 and
        /// records EL_MSG_CLEAR with no detail value.
        /// </summary>
        [HttpPost]
        public void DeleteAllEgsLogs()
        {
            string userId = Session["UserId"] as string;
            EgsLogProxy egsLogProxy = new EgsLogProxy(userId);
            egsLogProxy.Clear();

            AjaxResponse res = new AjaxResponse();
            res.Controller = "EgsLog";
            res.Action = "EgsLog";
            res.StatusCode = 200;
            res.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");

            string user = Session["User"] as string;
            OperateRecorder.AddLog(userId, user, "EL_MSG_CLEAR", null);

            Response.Write(res.String2Json());
        }

        /// <summary>
        /// Paged log list with an optional today-only filter; an onlyTodayLog that is missing or
        /// not parseable as a bool leaves the flag false.
        /// </summary>
        [HttpPost]
        public void GetEgsLogByPage(FormCollection formCol)
        {
            TableData<EgsLogEntity> td = new TableData<EgsLogEntity>();

            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            bool onlyTodayLog = false;
            string orderType = formCol["orderType"];
            Boolean.TryParse(formCol["onlyTodayLog"], out onlyTodayLog);
            EgsLogProxy egsLogProxy = new EgsLogProxy(Session["UserId"] as string);
            List<EgsLogEntity> egsLogList = null;
            if (onlyTodayLog)
            {
                long count = 0;
                // Today's logs are those from TimeUtil.TodayStart on, and the count arrives with
                // the page through the out parameter.
                if (search == null || search.Trim().Length == 0)
                    egsLogList = egsLogProxy.GetEgsLogsByDate(page, TimeUtil.TodayStart, order, orderType, out count);
                else
                    egsLogList = egsLogProxy.SearchEgsLogsByDate(page, TimeUtil.TodayStart, search, order, orderType, out count);
                if (egsLogList != null && egsLogList.Count > 0)
                {
                    td.recordsFiltered = td.recordsTotal = count;
                    td.data = egsLogList;
                }
            }
            else

            {
                if (search == null || search.Trim().Length == 0)
                    egsLogList = egsLogProxy.GetEgsLogs(page, order, orderType);
                else
                    egsLogList = egsLogProxy.SearchEgsLogs(page, search, order, orderType);

                if (egsLogList != null && egsLogList.Count > 0)
                {
                    // Without the date filter, the total needs a separate CountEgsLogs call with
                    // the same search text.
                    td.recordsFiltered = td.recordsTotal = egsLogProxy.CountEgsLogs(search);
                    td.data = egsLogList;
                }
            }
            Response.Write(td.String2Json());
        }
        #endregion

        #region 开门日志导出
        /// <summary>
        /// Exports every log matching the form's filters to an .xlsx file and returns it as a
        /// download. Otherwise it writes a localized failure message and returns null.
        /// </summary>
        [HttpPost]
        public FileResult ExcelExport(FormCollection formCol)
        {
            string userId = Session["UserId"] as string;
            string StartTime = formCol["StartTime"];
            string EndTime = formCol["EndTime"];
            string Condition = formCol["Condition"];
            string Mac = formCol["Mac"];
            string cardIdx = formCol["CardIdx"];
            string cardId = formCol["CardId"];
            // Default label used in the download name when no full time range is given.
            string exportTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

            if (cardId == null || cardId.Trim().Length == 0)
            {
                if (cardIdx != null && cardIdx.Trim().Length > 0)
                {
                    var cardRelProxy = new CardRelProxy(userId);
                    var cardRel = cardRelProxy.GetCardRelByCardIdx(cardIdx);
                    if (cardRel != null) cardId = cardRel.CardId;
                }
            }

            EgsLogProxy proxy = new EgsLogProxy(userId);

            List<EgsLogEntity> logList = new List<EgsLogEntity>();

            int index = 0;
            long count = 0;
            // Pages are fetched from 0 upward until the proxy returns null or an empty page, so
            // all matches are held in memory at once; the out count is not used here.
            while (true)
            {
                // A null Condition becomes empty so SearchEgsLogs always gets a search string;
                // order and order type are passed as null.
                if (Condition == null) Condition = string.Empty;
                var searchList = proxy.SearchEgsLogs(index, Condition, null, null, cardId, Mac, StartTime, EndTime, out count);
                if (searchList == null || searchList.Count == 0) break;
                index++;
                logList.AddRange(searchList);
            }

            if (logList != null && logList.Count > 0)
            {
                // Only when both bounds are non-blank does the label become "start~end".
                if (StartTime != null && StartTime.Trim().Length > 0 && EndTime != null && EndTime.Trim().Length > 0)
                {
                    exportTime = StartTime + "~" + EndTime;
                }

                FileModel fileModel = new FileModel(null, "EgsLog");
                // The server-side path depends only on userId, so each export overwrites that
                // user's previous file.
                string destFileName = fileModel.CurrentDir + "/EgsLog_" + userId + ".xlsx";
                bool result = new ExcelOperate().ExportExcel(GetDataTable(logList), destFileName);

                if (result)
                {
                    // Slashes become '-' and colons '.' so the label can sit in a file name,
                    // making the download name differ from the stored file name.
                    string dest = "EgsLog_" + userId + "_" + exportTime.Replace('/', '-').Replace(':', '.') + ".xlsx";
                    string extension = Path.GetExtension(destFileName);
                    string mime = FileUtil.GetMimeType(extension);

                    OperateRecorder.AddLog(userId, Session["User"] as string, "CS_MSG_EXPORT_DONE");

                    return File(destFileName, mime, dest);
                }
            }

            // Reached when no log matched or ExportExcel returned false, and both cases are
            // recorded as CS_FAIL_EXPORT.
            OperateRecorder.AddLog(userId, Session["User"] as string, "CS_FAIL_EXPORT");
            Response.Write(LangHelper.GetLangByKey(null, "CS_FAIL_EXPORT", ""));
            return null;
        }

        /// <summary>
        /// 制作DataTable
        /// </summary>
        /// <param name="egsLogList"></param>
        /// <returns></returns>
        private DataTable GetDataTable(List<EgsLogEntity> egsLogList)
        {
            if (egsLogList == null)
                return null;

            EgsLogProxy proxy = new EgsLogProxy(Session["UserId"] as string);
            DataTable result = new DataTable();

            string dev_mac = LangHelper.GetLangByKey(null, "CS_DEV", "");
            string res = LangHelper.GetLangByKey(null, "EL_RES", "");
            string oper = LangHelper.GetLangByKey(null, "LG_OPOR", "");
            string time = LangHelper.GetLangByKey(null, "CS_TIME", "");
            string card_id = LangHelper.GetLangByKey(null, "AC_CARD_ID", "");
            string card_idx = LangHelper.GetLangByKey(null, "AC_CARD_IDX", "");
            string access_type = LangHelper.GetLangByKey(null, "EL_ACC_TYPE", "");
            // Column names are localized labels, and each row cell is addressed by the same label.
            // Two keys translating to the same text would make Columns.Add throw a
            // DuplicateNameException.
            string[] columnNames = new string[] { dev_mac, res, oper, time, card_id, card_idx, access_type };
            foreach (string name in columnNames)
            {
                result.Columns.Add(name, typeof(string));
            }

            foreach (var item in egsLogList)
            {
                DataRow row = result.NewRow();
                row[dev_mac] = item.Mac;
                row[res] = item.Result;
                row[oper] = item.Operator;
                row[time] = item.CreateTime;
                row[card_id] = item.CardNumber;
                row[card_idx] = item.CardIdx;
                row[access_type] = item.AccessType;

                result.Rows.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Checks whether a log's CreateTime lies within inclusive bounds, with times parsed using
        /// a yyyy/MM/dd short date pattern; a blank start or end leaves that side open. A blank
        /// CreateTime, or any value that fails to parse, returns false.
        /// </summary>
        private bool EgsLogInTimeRange(string startTime, string endTime, EgsLogEntity egsLog)
        {
            if (egsLog == null || egsLog.CreateTime == null || egsLog.CreateTime.Trim().Length == 0) return false;
            DateTime startTimeDate, endTimeDate, dateTime;
            System.Globalization.DateTimeFormatInfo DateInfo = new System.Globalization.DateTimeFormatInfo();
            try
            {
                DateInfo.ShortDatePattern = "yyyy/MM/dd";
                dateTime = Convert.ToDateTime(egsLog.CreateTime, DateInfo);
                if (startTime == null || startTime.Trim().Length == 0)
                {
                    // A blank start reaches here without endTime being checked. A null endTime
                    // converts to DateTime.MinValue and a blank one throws, so with neither bound
                    // the result is false.
                    endTimeDate = Convert.ToDateTime(endTime, DateInfo);
                    if (dateTime.CompareTo(endTimeDate) > 0) return false;
                }
                else
                {
                    if (endTime == null || endTime.Trim().Length == 0)
                    {
                        startTimeDate = Convert.ToDateTime(startTime, DateInfo);
                        if (dateTime.CompareTo(startTimeDate) < 0) return false;
                    }
                    else
                    {
                        startTimeDate = Convert.ToDateTime(startTime, DateInfo);
                        endTimeDate = Convert.ToDateTime(endTime, DateInfo);
                        if (dateTime.CompareTo(startTimeDate) < 0 || dateTime.CompareTo(endTimeDate) > 0)
                            return false;
                    }
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
        #endregion
    }
}
