/*
 * Serves trace-log data for the signed-in session user. Two POST actions fetch a device MAC's
 * INFO/ERROR or SIPMSG entries into a TableData that is written straight to the response as JSON.
 * Another POST deletes SIP entries by id and records an audit entry. A GET export writes that
 * MAC's logs to a CSV on disk and returns it as a file download. A second group of actions lists,
 * downloads and deletes overdue trace-log files through OverdueLogModel. Each action builds its
 * own TraceLogProxy or OverdueLogModel from the Session UserId (and User) values, so those must be
 * set before any action runs.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Utils;
using MiraLin.Entity.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    [Login]
    public class TraceLogController : Controller
    {
        public TraceLogController() : base() { }

        /// <summary>
        /// 按日期查询追踪日志
        /// </summary>
        [HttpPost]
        public void GetTraceLogByDate(FormCollection formCol)
        {
            // The table is serialized as constructed when the proxy returns null or no rows, so
            // the client still receives a table object, just without data.
            TableData<TraceLogEntity> table = new TableData<TraceLogEntity>();
            // skip is required: int.Parse throws on a missing or non-numeric field, so the request
            // fails before any query runs.
            int skip = int.Parse(formCol["skip"]);
            string mac = formCol["mac"];

            TraceLogProxy proxy = new TraceLogProxy((string)Session["UserId"]);
            // The day offset is negated before TimeUtil.Skip, so skip = 2 hands the proxy
            // TimeUtil.Skip(-2). Only INFO and ERROR entries are requested here; SIPMSG entries go
            // through GetSipLogByDate.
            List<TraceLogEntity> logs = proxy.GetLogByTypes(mac, TimeUtil.Skip(-skip), new List<TraceLogType> { TraceLogType.INFO, TraceLogType.ERROR });
            if (logs != null && logs.Count > 0)
            {
                // All matched rows are sent at once, so the total and filtered counts both equal
                // the list size and no server-side paging happens.
                table.recordsFiltered = table.recordsTotal = logs.Count;
                table.data = logs;
            }
            Response.Write(table.String2Json());
        }

        /// <summary>
        /// 按日期查询Sip日志
        /// </summary>
        [HttpPost]
        public void GetSipLogByDate(FormCollection formCol)
        {
            TableData<TraceLogEntity> table = new TableData<TraceLogEntity>();
            int skip = int.Parse(formCol["skip"]);
            string mac = formCol["mac"];

            TraceLogProxy proxy = new TraceLogProxy((string)Session["UserId"]);
            // Same flow as GetTraceLogByDate, but restricted to SIPMSG entries.
            List<TraceLogEntity> logs = proxy.GetLogByTypes(mac, TimeUtil.Skip(-skip), new List<TraceLogType> { TraceLogType.SIPMSG});
            if (logs != null && logs.Count > 0)
            {
                table.recordsFiltered = table.recordsTotal = logs.Count;
                table.data = logs;
            }
            Response.Write(table.String2Json());
        }


        /// <summary>
        /// 删除sip日志
        /// </summary>
        [HttpPost]
        public void DeleteSipLogs()
        {
            AjaxResponse response = new AjaxResponse();
            // The status starts as failure and is switched to 200 only after DeleteLogs and the
            // audit entry have been called.
            response.StatusCode = 500;

            // Repeated form values under one key are joined with commas by ASP.NET, so splitting
            // on ',' recovers the ids; two ids a and b arrive as "a,b".
            string[] ids = Request["sipLogIds[]"] == null ? null : Request["sipLogIds[]"].Split(',');
            if (ids != null && ids.Length > 0)
            {
                TraceLogProxy proxy = new TraceLogProxy((string)Session["UserId"]);
                proxy.DeleteLogs(ids.ToList());

                // The audit entry stores how many ids were requested, not a count reported back by
                // the proxy.
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "DV_MSG_DEL_SIPLOG", ids.Length.ToString(), null);

                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            else response.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 按mac导出Trace Log日志
        /// </summary>
        [HttpGet]
        public ActionResult GetByMac()
        {
            string mac = null;
            // The mac comes from the raw query string, so it is not URL-decoded. Tracing
            // "?mac=AA-BB&x=1": the '?' becomes a space and is trimmed, giving "mac=AA-BB&x=1".
            // Splitting on '&' gives "mac=AA-BB" and "x=1", and the first pair sets mac to
            // "AA-BB". A pair with more than one '=' is skipped, and a later mac pair overrides an
            // earlier one.
            string urlQuery = Request.Url.Query;
            if (urlQuery != null)
            {
                try
                {
                    urlQuery = urlQuery.Replace('?', ' ');
                    urlQuery = urlQuery.Trim();
                    string[] formKeyValues = urlQuery.Split('&');
                    foreach (string keyValue in formKeyValues)
                    {
                        try
                        {
                            string[] keyAndValue = keyValue.Split('=');
                            if (keyAndValue.Length == 2 && keyAndValue[0].Trim() == "mac") mac = keyAndValue[1].Trim();
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // The mac becomes part of the export file name, so it must be non-empty and free of
            // every character Path.GetInvalidFileNameChars returns; otherwise the action falls
            // through to the empty-log message.
            if (mac != null && mac.Length > 0 && mac.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0)
            {
                TraceLogProxy proxy = new TraceLogProxy((string)Session["UserId"]);
                List<TraceLogEntity> logs = proxy.GetLogsByMac(mac);

                if (logs != null && logs.Count > 0)
                {
                    FileModel fileModel = new FileModel(null, "TraceLog");
                    // For mac AA-BB the file is TraceLogAA-BB.csv. Each export of that mac reuses
                    // the name, and SaveAsCSV removes any earlier copy first.
                    string fileName = "TraceLog" + mac + ".csv";
                    string filePath = fileModel.CurrentDir + "/" + fileName;

                    if (SaveAsCSV<TraceLogEntity>(filePath, logs))
                    {
                        if (System.IO.File.Exists(filePath))
                        {
                            string suffix = System.IO.Path.GetExtension(filePath);
                            string contentType = FileUtil.GetMimeType(suffix);
                            return File(filePath, contentType, fileName);
                        }
                    }
                }
            }
            // Reached when the mac is missing or rejected, no logs exist, or the CSV could not be
            // written. The message is written directly, and returning null leaves MVC with an
            // empty result.
            Response.Write(LangHelper.GetLangByKey(null, "TL_LOG_EMPTY", ""));

            return null;
        }

        /// <summary>
        /// 查询残留日志
        /// </summary>
        [HttpPost]
        public void GetOverdueTraceLogByDate(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "TraceLog";

            // Here skip is passed to OverdueLogModel.Skip unchanged, unlike the date queries
            // above, which negate it.
            int skip = int.Parse(formCol["skip"]);
            OverdueLogModel model = new OverdueLogModel((string)Session["User"], (string)Session["UserId"], OverdueLogType.TRACE_LOG);
            List<RenviraFile> files = model.Skip(skip);
            if (files != null && files.Count > 0)
            {
                response.StatusCode = 200;
                // Message carries the file list as its own JSON string, so the client must parse
                // it a second time.
                response.Message = new JavaScriptSerializer().Serialize(files);
            }
            else
            {
                // A null or empty list is reported with status 500 and no message.
                response.StatusCode = 500;
            }
            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 下载残留日志
        /// </summary>
        [HttpGet]
        public ActionResult DownloadOverdueTraceLog(FormCollection formCol)
        {
            string fileName = null;
            try
            {
                // Everything after the first '=' in the raw query is taken as the name, whatever
                // the key. For "?f=a%20b.log" this gives "a%20b.log", which is decoded below to "a
                // b.log".
                fileName = Request.Url.Query.Substring(Request.Url.Query.IndexOf("=") + 1);
            }
            catch 
            {
                Response.Write(LangHelper.GetLangByKey(null, "DV_MSG_LOSS_ARGS", ""));
                return null;
            }
            fileName = HttpUtility.UrlDecode(fileName);

            OverdueLogModel model = new OverdueLogModel((string)Session["User"], (string)Session["UserId"], OverdueLogType.TRACE_LOG);
            // GetFilePath turns the bare name into the full path that is then checked and
            // streamed, using the model built from the session user.
            fileName = model.GetFilePath(fileName);
            if (System.IO.File.Exists(fileName))
            {
                string suffix = System.IO.Path.GetExtension(fileName);
                string contentType = FileUtil.GetMimeType(suffix);
                return File(fileName, contentType, System.IO.Path.GetFileName(fileName));
            }
            else 
            {
                // The looked-up path is HTML-encoded before it is echoed back in the response.
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE", "") + HttpUtility.HtmlEncode(fileName));
                return null;
            }
        }

        /// <summary>
        /// 删除残留日志
        /// </summary>
        [HttpPost]
        public void DeleteOverdueTraceLog(FormCollection formCol) 
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "TraceLog";

            string fileName = formCol["file"];
            OverdueLogModel model = new OverdueLogModel((string)Session["User"], (string)Session["UserId"], OverdueLogType.TRACE_LOG);
            // Success is reported whenever DeleteFile returns without throwing; nothing else about
            // the outcome is checked.
            model.DeleteFile(fileName);
            response.StatusCode = 200;
            response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            Response.Write(response.String2Json());
        }

        /// <summary>
        /// 保存成CSV文件
        /// </summary>
        private bool SaveAsCSV<T>(string fileName, IList<T> listModel)
            where T : class, new()
        {
            // Builds the whole CSV in memory from T's reflected properties, then overwrites the
            // target file. Any exception along the way is swallowed and reported as false, so
            // callers only learn that the export did not happen.
            bool ok = false;
            try
            {
                StringBuilder sb = new StringBuilder();
                // Static and non-public properties are also collected as candidate columns.
                BindingFlags bindFlag1 = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                Type valueType = typeof(T);
                PropertyInfo[] pProperties = valueType.GetProperties(bindFlag1);
                string minTitle = string.Empty;
                List<string> proNameList = new List<string>();                                      //用于之后使用PropertyInfo读取属性用的
                foreach (PropertyInfo p in pProperties)
                {
                    // A property named Id, in any casing, is left out of both the header and the
                    // rows.
                    if (string.Compare(p.Name.ToUpper(), "ID") != 0)
                    {
                        if (!proNameList.Contains(p.Name)) proNameList.Add(p.Name);
                        minTitle += (p.Name + ",");
                    }
                }
                sb.AppendLine(minTitle.Trim(','));
                foreach (T info in listModel)                                                       //逐行处理
                {
                    string minRow = string.Empty;
                    foreach (string m in proNameList)
                    {
                        // For each kept name, the first property whose name matches
                        // case-insensitively supplies the cell. break then ends the search, so
                        // each column gets one cell.
                        foreach (PropertyInfo p in pProperties)
                        {
                            if (string.Compare(p.Name.ToUpper(), m.ToUpper()) == 0)
                            {
                                // The lookup uses the runtime type with default binding, which
                                // finds only public properties, so a non-public column falls to
                                // the else branch and gets an empty cell.
                                PropertyInfo pInfo = info.GetType().GetProperty(p.Name);
                                if (pInfo != null)
                                {
                                    object oo = pInfo.GetValue(info, null);                         //获取当前属性的值 

                                    // A null value becomes an empty cell.
                                    string itemString = (oo == null ? string.Empty : oo).ToString().Trim();
                                    // A value containing a comma is quoted with its inner quotes
                                    // doubled; a,"b becomes "a,""b".
                                    if (itemString.IndexOf(',') != -1) itemString = "\"" + itemString.Replace("\"", "\"\"") + "\"";  //防止属性值中包括逗号的情况
                                    if (!string.IsNullOrEmpty(itemString))
                                    {
                                        Type pType = pInfo.PropertyType;
                                        // Decimal, double and float values are reformatted with
                                        // "#.#", which keeps at most one fractional digit: 3.14
                                        // becomes "3.1", 2.0 becomes "2", and 0 becomes an empty
                                        // string.
                                        if (pType.Equals(typeof(Nullable<decimal>)))
                                        {
                                            itemString = Decimal.Parse(itemString).ToString("#.#");
                                        }
                                        else if (pType.Equals(typeof(decimal)))
                                        {
                                            itemString = Decimal.Parse(itemString).ToString("#.#");
                                        }
                                        else if (pType.Equals(typeof(Nullable<double>)))
                                        {
                                            itemString = Double.Parse(itemString).ToString("#.#");
                                        }
                                        else if (pType.Equals(typeof(double)))
                                        {
                                            itemString = Double.Parse(itemString).ToString("#.#");
                                        }
                                        else if (pType.Equals(typeof(Nullable<float>)))
                                        {
                                            itemString = float.Parse(itemString).ToString("#.#");
                                        }
                                        else if (pType.Equals(typeof(float)))
                                        {
                                            itemString = float.Parse(itemString).ToString("#.#");
                                        }
                                    }
                                    minRow += (itemString + ",");
                                }
                                else minRow += ",";
                                break;
                            }
                        }
                    }
                    //去掉每行最后一个逗号 
                    minRow = minRow.Substring(0, minRow.Length - 1);
                    sb.AppendLine(minRow);
                }
                //写出  
                string data = sb.ToString();
                // An existing file is removed first because FileMode.CreateNew throws when the
                // file already exists.
                if (System.IO.File.Exists(fileName)) System.IO.File.Delete(fileName);
                using (FileStream fs = new FileStream(fileName, FileMode.CreateNew, FileAccess.Write))
                {
                    // Under .NET Framework, Encoding.Default is the system ANSI code page, so the
                    // bytes written depend on the server's locale settings.
                    StreamWriter sw = new StreamWriter(fs, Encoding.Default);

                    sw.Flush();
                    sw.Write(data);
                    sw.Flush();
                    sw.Close();
                }
                ok = true;
            }
            catch
            {
                ok = false;
            }
            return ok;
        }
    }
}
