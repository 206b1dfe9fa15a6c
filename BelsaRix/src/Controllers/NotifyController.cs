/*
 * Serves the notification page and its AJAX endpoints for the signed-in user, whose id is read
 * from Session["UserId"]. The POST actions read a FormCollection and call a NotifyProxy built per
 * controller instance, or NotifyService.Instance for the valid list and unbinding. They write JSON
 * straight to Response instead of returning an ActionResult. Add and update first pass
 * IsNotifyMatchRules, then HTML-encode the text and log the change. Update and remove check
 * ownership before touching stored records.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Service;
using MiraLin.Entity.Notification;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using BelsaRix.Utils;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    [Login]
    public class NotifyController : Controller
    {
        private NotifyProxy _notifyProxy = null;

        public NotifyController()
        {
            _notifyProxy = new NotifyProxy();
        }

        // GET: Notify
        public ActionResult Notify()
        {
            return View();
        }

        [HttpPost]
        public void GetNotifysByPage(FormCollection formCol)
        {
            TableData<NotifyEntity> table = new TableData<NotifyEntity>();
            int start = Int32.Parse(formCol["start"]);
            // The page index assumes 100 rows per page, so start 250 gives index 2. Int32.Parse
            // throws if start is missing or not numeric.
            int index = start / 100;
            string search = formCol["search"];
            string sort = formCol["order"];
            string sortType = formCol["orderType"];
            string ownerId = (string)Session["UserId"];

            // A null search becomes empty, and whitespace-only input also counts as no search, so
            // both use the plain listing.
            search = search == null ? string.Empty : search;
            long count = 0;
            List<NotifyEntity> notifys = null;
            if (search == null || search.Trim().Length == 0)
                notifys = this._notifyProxy.GetNotifications(ownerId, index, sort, sortType, out count);
            else
                notifys = this._notifyProxy.SearchNotifications(ownerId, index, sort, sortType, search, out count);

            // When nothing is found, the table keeps its default values and is still written out.
            if (notifys != null && notifys.Count > 0)
            {
                // One timestamp is shared so every row's state is judged against the same moment.
                string now = TimeUtil.CurrentTime;
                foreach (var notify in notifys)
                {
                    notify.SetState(now);
                }
                // Both totals come from the count the proxy reports, not from the size of the
                // returned page.
                table.recordsFiltered = table.recordsTotal = count;
                table.data = notifys;
            }

            Response.Write(table.String2Json());
        }

        [HttpPost]
        public void GetValidNotifications(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            // Starts as a failure and becomes 200 only when the list is non-empty.
            response.StatusCode = 500;

            int start = Int32.Parse(formCol["start"]);
  
            List<NotifyEntity> notifications = Service.NotifyService.Instance.GetValidNotifys(start, (string)Session["UserId"]);
            if (notifications != null && notifications.Count > 0)
            {
                response.StatusCode = 200;
                // Message carries the list as a JSON string, so the client receives JSON nested
                // inside the response JSON.
                response.Message = new JavaScriptSerializer().Serialize(notifications);
            }
            else
            {
                response.Message = LangHelper.GetLangByKey(null, "NN_TIP_EMPTY_VALID_NOTIFY", "");
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void AddNotification(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;
            NotifyEntity notify = JsonConvert.DeserializeObject<NotifyEntity>(formCol["notify"]);

            if (IsNotifyMatchRules(notify))
            {
                // The owner always comes from the session, replacing any owner id the client sent.
                string id = (string)Session["UserId"];

                notify.OwnerId = id;
                // Encoding happens after validation, so the stored topic can be longer than 16
                // characters once entities like &amp; are expanded.
                notify.Topic = Server.HtmlEncode(notify.Topic);
                notify.Message = Server.HtmlEncode(notify.Message);
                // The creation time is stamped on the server rather than taken from the posted
                // object.
                notify.CreateTime = TimeUtil.CurrentTime;
                this._notifyProxy.AddNotification(notify);
                OperateRecorder.AddLog(id, (string)Session["User"], "NN_MSG_NOTIFY_ADD", notify.Topic, null);
                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(notify);
            }
            else
            {
                response.Message = LangHelper.GetLangByKey(null, "NN_MSG_ADD_FAIL", "");
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void UpdateNotification(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;

            string id = formCol["id"];
            NotifyEntity notify = JsonConvert.DeserializeObject<NotifyEntity>(formCol["notify"]);

            if (id != null && id.Trim().Length > 0 && IsNotifyMatchRules(notify))
            {
                NotifyEntity old = this._notifyProxy.GetNotifyById(id);
                // If the record is missing or belongs to another user, no branch sets a message,
                // so the reply is 500 with an empty message.
                if (old != null && string.Equals(old.OwnerId, (string)Session["UserId"]))
                {
                    // The owner, id and creation time are copied from the stored record, so a
                    // client cannot change them through the posted JSON.
                    notify.OwnerId = old.OwnerId;
                    notify.Id = old.Id;
                    notify.CreateTime = old.CreateTime;
                    notify.Topic = Server.HtmlEncode(notify.Topic);
                    notify.Message = Server.HtmlEncode(notify.Message);
                    this._notifyProxy.UpdateNotification(notify);
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "NN_MSG_NOTIFY_CHG", notify.Topic, null);
                    response.StatusCode = 200;
                    response.Message = new JavaScriptSerializer().Serialize(notify);
                }
            }
            else
            {
                response.Message = LangHelper.GetLangByKey(null, "NN_MSG_CHG_FAIL", "");
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void RemoveNotifications(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 500;
            // Ids arrive comma-joined under "ids[]". Empty entries are dropped, and a missing
            // field yields an empty array.
            string[] idsArr = (formCol["ids[]"] ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string ownerId = (string)Session["UserId"];
            // Each id costs one lookup. Ids owned by others are silently dropped, so a mixed
            // request still reports success and logs only the owned count.
            idsArr = idsArr.Where(i => IsOwnedBy(i, ownerId)).ToArray();

            if (idsArr != null && idsArr.Length != 0)
            {
                this._notifyProxy.RemoveNotifications(idsArr.ToList());
                // The same filtered ids are then passed to the service to unbind.
                NotifyService.Instance.UnbindNotifys(idsArr);
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "NN_MSG_NOTIFY_DEL", idsArr.Length.ToString(), null);
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "NN_MSG_DEL_DONE", "");
            }
            else
            {
                response.Message = LangHelper.GetLangByKey(null, "NN_MSG_DEL_FAIL", "");
            }

            Response.Write(response.String2Json());
        }

        private bool IsOwnedBy(string notifyId, string ownerId)
        {
            NotifyEntity notify = this._notifyProxy.GetNotifyById(notifyId);
            // Ownership needs an exact, case-sensitive match of the stored owner id.
            return notify != null && string.Equals(notify.OwnerId, ownerId);
        }

        private bool IsNotifyMatchRules(NotifyEntity notify)
        {
            if (notify == null)
                return false;

            // The length is measured after trimming, so an 18-character topic ending in two spaces
            // passes. A null topic yields a null comparison, which is false, so it passes too.
            if (notify.Topic?.Trim().Length > 16)
                return false;

            // The times are compared as strings, which matches time order only if every value uses
            // the same sortable format. If either time is null, the comparison is skipped or is
            // not below zero, so the check passes.
            if (notify.EndValidTime?.CompareTo(notify.StartValidTime) < 0)
                return false;

            // A start time earlier than the current time is rejected, so new and edited
            // notifications cannot begin in the past.
            if (notify.StartValidTime?.CompareTo(TimeUtil.CurrentTime) < 0)
                return false;

            return true;
        }
    }
}
