/*
 * Lets the session user follow and cancel TR069 operations and batch tasks. POST actions read
 * persisted status records owned by the session's UserId, mark stale PROCESSING records as TIMEOUT
 * through StatusCheck, and localize fault texts and actions through AdaptMultiLang before writing
 * JSON. GET actions write one text/event-stream snapshot of a status held in memory by
 * FollowStatus or TaskStatusManager, or of a download log, and drop finished in-memory entries
 * after sending them. Removal actions take a queued method out of its AcsProcessControl or stop a
 * task in AcsProcessTaskManager; those called with a record id also delete the persisted record.
 */
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Task;
using BelsaRix.Filters;
using BelsaRix.Modules.I18n;
using BelsaRix.Utils;
using MiraLin.Entity.Acs;
using MiraLin.Entity.Log;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json.Bson;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace BelsaRix.Controllers
{
    [BelsaRix.Filters.Initialize]
    [BelsaRix.Filters.Url]
    [BelsaRix.Filters.Login]
    public class SseController : Controller
    {
        private TR069StatusProxy _tr069StatusProxy = null;
        private TaskStatusProxy _taskStatusProxy = null;

        public SseController()
        {
            _tr069StatusProxy = new TR069StatusProxy();
            _taskStatusProxy = new TaskStatusProxy();
        }

        [HttpPost]
        public void GetTR069Statuses(FormCollection formCol)
        {
            BelsaRix.Models.AjaxResponse response = new BelsaRix.Models.AjaxResponse();
            // Convert.ToInt32 turns a missing skip into 0; the negated value goes to TimeUtil.Skip
            // to form the bound handed to GetStatusList.
            int skip = Convert.ToInt32(formCol["skip"]);
            string ownerId = (string)Session["UserId"];
            // Clear runs first so in-memory entries that expired while PROCESSING have TIMEOUT
            // persisted before the list is read.
            FollowStatus.GetInstance().Clear();
            List<TR069StatusEntity> statusList = _tr069StatusProxy.GetStatusList(ownerId, TimeUtil.Skip(-skip));
            // An empty result is reported as 500.
            if (statusList == null || statusList.Count == 0)
            {
                response.StatusCode = 500;                
            }
            else
            {
                // Stale records are timed out and saved before AdaptMultiLang replaces their
                // texts, so the saved copies keep the original texts and only the response carries
                // localized ones.
                StatusCheck(statusList);
                AdaptMultiLang(statusList);
                response.StatusCode = 200;
                response.Message = Modules.FileIO.FileUtil.MongoEntitySerialize<TR069StatusEntity>(statusList);
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void GetTR069StatusByIds(FormCollection formCol)
        {
            BelsaRix.Models.TableData<TR069StatusEntity> data = new Models.TableData<TR069StatusEntity>();
            List<TR069StatusEntity> statusList = null;
            // The ids arrive as one comma-separated value; ids with no record or with another
            // owner are skipped without error.
            string[] idArr = Request["tr069Ids[]"]?.Split(',');
            if (idArr != null && idArr.Length > 0)
            {
                statusList = new List<TR069StatusEntity>();
                foreach (string id in idArr)
                {
                    TR069StatusEntity statusEntity = _tr069StatusProxy.GetStatus(id);
                    if (statusEntity != null && statusEntity.OwnerId == (string)Session["UserId"])
                        statusList.Add(statusEntity);
                }
            }
            if (statusList != null && statusList.Count > 0)
            {
                StatusCheck(statusList);
                AdaptMultiLang(statusList);
                // Both totals are set to 0 even when rows are returned.
                data.recordsFiltered = data.recordsTotal = 0;
                data.data = statusList;
            }
            Response.Write(data.String2Json());
        }

        [HttpPost]
        public void GeTaskStatusByIds(FormCollection formCol)
        {
            BelsaRix.Models.AjaxResponse response = new BelsaRix.Models.AjaxResponse();
            response.StatusCode = 500;
            List<TaskStatusEntity> statusList = null;
            string[] idArr = Request["taskIds[]"]?.Split(',');
            if (idArr != null && idArr.Length > 0)
            {
                statusList = new List<TaskStatusEntity>();
                foreach (string id in idArr)
                {
                    TaskStatusEntity statusEntity = _taskStatusProxy.GetStatus(id);
                    if (statusEntity != null && statusEntity.OwnerId == (string)Session["UserId"])
                        statusList.Add(statusEntity);
                }
            }
            if (statusList != null && statusList.Count > 0)
            {
                StatusCheck(statusList);
                AdaptMultiLang(statusList);
                response.StatusCode = 200;
                // Unlike GetTaskStatuses, this list is serialized with JavaScriptSerializer rather
                // than MongoEntitySerialize.
                response.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(statusList);
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void RemoveTR069Status(FormCollection formCol)
        {
            BelsaRix.Models.AjaxResponse response = new BelsaRix.Models.AjaxResponse();
            response.StatusCode = 500;
            string id = formCol["id"];
            if(id != null && id.Trim().Length > 0)
            {
                // The record is cancelled and deleted only when its owner matches the session
                // user, yet any non-blank id is answered with 200.
                if (_tr069StatusProxy.GetStatus(id)?.OwnerId == (string)Session["UserId"])
                {
                    // Must run before the delete, because it reads the record to find the device
                    // Mac and the status Key.
                    RemovePendingTR069(id);
                    _tr069StatusProxy.DeleteStatuses(new List<string>() { id });
                }
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "HM_MSG_PARAM_EMPTY");
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void RemoveTaskStatus(FormCollection formCol)
        {
            BelsaRix.Models.AjaxResponse response = new BelsaRix.Models.AjaxResponse();
            response.StatusCode = 500;
            string id = formCol["id"];
            if (id != null && id.Trim().Length > 0)
            {
                if (_taskStatusProxy.GetStatus(id)?.OwnerId == (string)Session["UserId"])
                {
                    // Must run before the delete, because it reads the record's Key to find the
                    // running task.
                    RemovePendingTask(id);
                    _taskStatusProxy.DeleteStatuses(new List<string>() { id });
                }
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "HM_MSG_PARAM_EMPTY");
            }
            Response.Write(response.String2Json());
        }

        /// <summary>
        /// Takes this record's queued method off the device's AcsProcessControl, found by the Mac
        /// stored in the record; does nothing when the record, its Status or the control is
        /// missing.
        /// </summary>
        private void RemovePendingTR069(string id)
        {
            TR069StatusEntity statusEntity = _tr069StatusProxy.GetStatus(id);
            if (statusEntity != null)
            {
                if (statusEntity.Status != null)
                {
                    AcsProcessControl control = AcsProcessControlManager.GetInstance().
                      GetProcessControl(statusEntity.Status.Mac, true);
                    if (control != null)
                    {
                        control.RemoveMethod(statusEntity.Status.Key);
                    }
                }
            }
        }

        private void RemovePendingTask(string id)
        {
            TaskStatusEntity statusEntity = _taskStatusProxy.GetStatus(id);
            if (statusEntity != null)
            {
                // The task's own Remove is called before the task is dropped from the manager.
                AcsProcessTask task = AcsProcessTaskManager.GetInstance().GetProcessTaskByKey(statusEntity.Key);
                if (task != null)
                {
                    task.Remove();
                    AcsProcessTaskManager.GetInstance().RemoveProcessTask(task.Key);
                }
            }
        }


        /// <summary>
        /// Cancels by the in-memory FollowStatus key rather than by record id and leaves the
        /// persisted record as it is; 200 comes only when both the status and the device's control
        /// are found.
        /// </summary>
        [HttpPost]
        public void RemovePendingTR069(FormCollection formCol)
        {
            BelsaRix.Models.AjaxResponse response = new BelsaRix.Models.AjaxResponse();
            response.StatusCode = 500;
            string userName = (string)Session["User"];
            string key = formCol["key"];
            Status status = FollowStatus.GetInstance().GetStatus(key);
            if (status != null)
            {
                AcsProcessControl control = AcsProcessControlManager.GetInstance().
                    GetProcessControl(status.Mac, true);
                if (control != null)
                {
                    control.RemoveMethod(status.Key);
                    response.StatusCode = 200;
                    response.Message = null;
                }
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void RemovePendingTask(FormCollection formCol)
        {
            BelsaRix.Models.AjaxResponse response = new BelsaRix.Models.AjaxResponse();
            response.StatusCode = 500;
            string userName = (string)Session["User"];
            string key = formCol["key"];
            // Task counterpart of the overload above: the key is looked up in TaskStatusManager,
            // and 200 needs a live task for it.
            TaskStatus status = TaskStatusManager.GetInstance().GetTaskStatus(key);
            if (status != null)
            {
                AcsProcessTask task = AcsProcessTaskManager.GetInstance().GetProcessTaskByKey(status.Key);
                if (task != null)
                {
                    task.Remove();
                    AcsProcessTaskManager.GetInstance().RemoveProcessTask(task.Key);
                    response.StatusCode = 200;
                    response.Message = null;
                }
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void GetTaskStatuses(FormCollection formCol)
        {
            BelsaRix.Models.AjaxResponse response = new BelsaRix.Models.AjaxResponse();
            int skip = Convert.ToInt32(formCol["skip"]);
            string ownerId = (string)Session["UserId"];
            // TaskStatusManager.Clear runs before reading, as FollowStatus.Clear does in
            // GetTR069Statuses.
            TaskStatusManager.GetInstance().Clear();
            List<TaskStatusEntity> statusList = _taskStatusProxy.GetStatusList(ownerId, TimeUtil.Skip(-skip));
            if (statusList == null || statusList.Count == 0)
            {
                response.StatusCode = 500;
            }
            else
            {
                StatusCheck(statusList);
                AdaptMultiLang(statusList);
                response.StatusCode = 200;
                response.Message = Modules.FileIO.FileUtil.MongoEntitySerialize<TaskStatusEntity>(statusList);
            }
            Response.Write(response.String2Json());
        }

        [HttpGet]
        public void GetTr069Status()
        {
            var data = Request.QueryString.ToString();
            // The key is the whole query string with every "Key=" removed, so "Key=abc" gives
            // "abc".
            string key = data.Replace("Key=", "");
            Status status = FollowStatus.GetInstance().GetStatus(key);
            // An untracked key is reported as DONE, so a client still polling after removal or
            // expiry sees the operation as finished.
            if (status == null)
            {
                status = new Status();
                status.Key = key;
                status.StatusCode = FollowStatus.DONE;
            }
            // Each request writes one JSON snapshot and returns; the client has to ask again to
            // see later states.
            Response.ContentType = "text/event-stream";
            Response.CacheControl = "no-cache";
            Response.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(status));
            Response.Flush();
            // A DONE status is removed once it has been sent, so the next poll gets the
            // synthesized DONE above.
            if (status.StatusCode == FollowStatus.DONE)
            {
                FollowStatus.GetInstance().RemoveStatus(key);
            }
        }

        [HttpGet]
        public void GetProcessStatus()
        {
            var data = Request.QueryString.ToString();
            string key = data.Replace("Key=", "");
            // Download logs are looked up within the session owner's scope.
            DownloadLogProxy proxy = new DownloadLogProxy((string)Session["UserId"]);
            DownloadLogEntity result = proxy.GetDownloadLogByRequestId(key);
            // A missing log yields an otherwise empty entity that carries only the RequestId.
            if (result == null)
            {
                result = new DownloadLogEntity();
                result.RequestId = key;
            }
            Response.ContentType = "text/event-stream";
            Response.CacheControl = "no-cache";
            Response.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(result));
            Response.Flush();
        }

        [HttpGet]
        public void GetTaskStatus()
        {
            var data = Request.QueryString.ToString();
            string key = data.Replace("Key=", "");
            TaskStatus status = TaskStatusManager.GetInstance().GetTaskStatus(key);
            // Unlike GetTr069Status, an unknown task key writes nothing at all.
            if (status != null)
            {
                Response.ContentType = "text/event-stream";
                Response.CacheControl = "no-cache";
                Response.Write(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(status));
                Response.Flush();
                if (status.StatusCode == FollowStatus.DONE)
                {
                    TaskStatusManager.GetInstance().RemoveTaskStatus(key);
                }
            }
        }

        /// <summary>
        /// Persists TIMEOUT for records still PROCESSING whose LastTime is more than 150 timestamp
        /// units old, the same limit as Status.IsTimeout: with LastTime 1000, a check at 1151 times
        /// out, one at 1150 does not.
        /// </summary>
        private void StatusCheck(List<TaskStatusEntity> statusList)
        {
            if (statusList == null || statusList.Count == 0)
                return;
            foreach (TaskStatusEntity se in statusList)
            {
                if (se.Status != null && se.Status.StatusCode == FollowStatus.PROCESSING)
                {
                    if (TimeUtil.CurrentTimeStamp - se.Status.LastTime > 150)
                    {
                        se.Status.StatusCode = FollowStatus.TIMEOUT;
                        _taskStatusProxy.UpdateStatus(se);
                    }
                }
            }
        }

        /// <summary>
        /// Same rule as the overload above, saved through the TR069 status proxy.
        /// </summary>
        private void StatusCheck(List<TR069StatusEntity> statusList)
        {
            if (statusList == null || statusList.Count == 0)
                return;
            foreach (TR069StatusEntity se in statusList)
            {
                if (se.Status != null && se.Status.StatusCode == FollowStatus.PROCESSING)
                {
                    if (TimeUtil.CurrentTimeStamp - se.Status.LastTime > 150)
                    {
                        se.Status.StatusCode = FollowStatus.TIMEOUT;
                        _tr069StatusProxy.UpdateStatus(se);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces FaultString and Action with texts for the current language on these objects
        /// only; nothing is saved here. FaultCode 1 marks FaultString as a language key, while
        /// other codes go through ErrorTranslate.GetTranslation, which here receives FaultString as
        /// its third argument too.
        /// </summary>
        private void AdaptMultiLang(List<TR069StatusEntity> statusList)
        {
            if (statusList == null || statusList.Count == 0)
                return;
            Modules.ErrorAnalysis.ErrorTranslate translate = new Modules.ErrorAnalysis.ErrorTranslate();
            foreach (TR069StatusEntity se in statusList)
            {
                if (se.Status != null)
                {
                    if (se.Status.FaultCode == 1)
                        se.Status.FaultString = LangHelper.GetLangByKey(null, se.Status.FaultString);
                    else
                        se.Status.FaultString = translate.GetTranslation(se.Status.FaultCode, se.Status.FaultString, se.Status.FaultString);
                }
                // Action is treated as a language key whenever it is set.
                if(se.Status != null && se.Status.Action != null)
                {
                    se.Status.Action = LangHelper.GetLangByKey(null, se.Status.Action);
                }
            }
        }

        /// <summary>
        /// Task version of the method above; the one difference is that GetTranslation receives the
        /// status's TaskMethod as its third argument.
        /// </summary>
        private void AdaptMultiLang(List<TaskStatusEntity> statusList)
        {
            if (statusList == null || statusList.Count == 0)
                return;
            Modules.ErrorAnalysis.ErrorTranslate translate = new Modules.ErrorAnalysis.ErrorTranslate();
            foreach (TaskStatusEntity se in statusList)
            {
                if (se.Status != null)
                {
                    if (se.Status.FaultCode == 1)
                        se.Status.FaultString = LangHelper.GetLangByKey(null, se.Status.FaultString);
                    else
                        se.Status.FaultString = translate.GetTranslation(se.Status.FaultCode, se.Status.FaultString, se.Status.TaskMethod);
                }
                if (se.Status != null && se.Status.Action != null)
                {
                    se.Status.Action = LangHelper.GetLangByKey(null, se.Status.Action);
                }
            }
        }
    }
}
