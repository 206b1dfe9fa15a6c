/*
 * Serves the notification pages and AJAX endpoints for adding, listing, editing, deleting and
 * popping up notification records, and each endpoint writes its JSON body straight to Response
 * instead of returning a result. Each handler first sets a failure status and switches to 200 only
 * on its success path, so an early exit still sends the failure. All storage goes through the
 * RemindProxy held by the controller. Add and update run the same rule check and HTML-encode the
 * topic and message before saving, and update and delete act only on records whose OwnerId equals
 * the session's UserId.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Utils;
using Database.Entity.Remind;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// 信息通知控制器类
    /// </summary>
    [Initialize]
    [Url]
    public class RemindController : Controller
    {
        /// <summary>
        /// 缓存到缓存信息通知数据库操作对象
        /// </summary>
        RemindProxy _remindProxy = null;

        /// <summary>
        /// 信息通知控制器构造方法
        /// </summary>
        public RemindController()
        {
            // A new proxy is built for every controller instance, and the action methods share it.
            _remindProxy = new RemindProxy();
        }

        /// <summary>
        /// 跳转到信息通知页面
        /// </summary>
        /// <returns>页面</returns>
        [Login]
        public ActionResult Remind()
        {
            return View();
        }

        /// <summary>
        /// 添加信息通知
        /// </summary>
        /// <param name="formCol">前端传递的表单数据</param>
        [Login]
        [HttpPost]
        public void AddRemind(FormCollection formCol)
        {
            // 用于响应信息
            AjaxResponse ajaxRespon = new AjaxResponse();

            // 设置为错误信息
            ajaxRespon.StatusCode = 500;

            // 信息通知实体对象
            RemindEntity remind = JsonConvert.DeserializeObject<RemindEntity>(formCol["remind"]);

            // 是否匹配规则
            if (IsNotifyMatchRules(remind))
            {
                // 获取创建信息通知账号Id
                string currentUserId = Session["UserId"] as string;

                // Any OwnerId in the posted JSON is overwritten by the session user, so the new
                // record is always owned by the caller.
                remind.OwnerId = currentUserId;

                // Encoding happens after the 16-character topic check, so a stored topic can be
                // longer than 16 characters, for example when "<" becomes "&lt;"; the stored,
                // logged and echoed values are all the encoded text.
                remind.Topic = Server.HtmlEncode(remind.Topic);
                remind.Message = Server.HtmlEncode(remind.Message);

                // The creation time is set on the server, so a client-supplied value is discarded.
                remind.CreateTime = TimeUtil.CurrentTime;
                
                _remindProxy.AddRemind(remind);

                OperateRecorder.AddLog(currentUserId, Session["User"] as string, "NN_MSG_NOTIFY_ADD", remind.Topic);

                // 设置状态码
                ajaxRespon.StatusCode = 200;
                
                // On success, Message carries the saved entity serialized to a JSON string, which
                // includes the encoded fields.
                ajaxRespon.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(remind);
            }
            else
            {
                // 设置返回信息
                ajaxRespon.Message = LangHelper.GetLangByKey(null, "NN_REMIND_ADD_FAIL", "");
            }
            
            // 发送信息
            Response.Write(ajaxRespon.String2Json());
        }

        /// <summary>
        /// 分页查询信息通知列表（主要用于信息通知列表）
        /// </summary>
        /// <param name="formCol">前端传递的表单数据</param>
        [Login]
        [HttpPost]
        public void GetRemindByPage(FormCollection formCol)
        {
            // 存储数据
            TableData<RemindEntity> data = new TableData<RemindEntity>();

            // 当前的页
            int pageNo = int.Parse(formCol["start"]) / 100;

            // 关键字
            string key = formCol["search"];

            // Above, pageNo comes from integer division of the row offset by 100, so start=250
            // gives page 2; a missing or non-numeric start makes int.Parse throw. The sort column
            // and direction are passed to the proxy unchanged.
            string orderCol = formCol["order"];

            string orderType = formCol["orderType"];

            // 当前账号Id
            string curUserId = Session["UserId"] as string;

            // A missing search value becomes empty so that the Trim below cannot fail; after this
            // line the null test in the condition is never true.
            key = key ?? string.Empty;

            // 总的数量
            long total = 0L;

            List<RemindEntity> reminds = null;

            // 根据是否存在关键字获取信息通知
            if (key == null || key.Trim().Length == 0)
            {
                // A blank or whitespace-only key lists all of the user's records, and the total is
                // returned through the out parameter.
                reminds = _remindProxy.GetReminds(curUserId, pageNo, orderCol, orderType, out total);
            }
            else
            {
                // Any other key goes to the search query, which uses the same paging and ordering.
                reminds = _remindProxy.SearchReminds(curUserId, pageNo, orderCol, orderType, key, out total);
            }

            // 查询到数据
            if (reminds != null && reminds.Count > 0)
            {
                // 设置总数
                data.recordsFiltered = (data.recordsTotal = total);

                // If the page is empty, TableData is sent with its default fields, so the proxy's
                // total is not copied in that case.
                data.data = reminds;
            }

            // 发送数据
            Response.Write(data.String2Json());
        }

        /// <summary>
        /// 删除信息通知
        /// </summary>
        /// <param name="formCol">前端传递的表单数据</param>
        [Login]
        [HttpPost]
        public void RemoveReminds(FormCollection formCol)
        {
            // 用于响应信息
            AjaxResponse ajaxRespon = new AjaxResponse();

            // 设置为错误信息
            ajaxRespon.StatusCode = 500;

            // 获取信息通知Id
            string[] ids = formCol["ids[]"]?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // 是否传递过来需要删除的信息通知Id
            if (ids != null && ids.Length != 0)
            {
                string curUserId = Session["UserId"] as string;

                // Each id costs one GetRemindById call, and only ids that exist and belong to the
                // caller are kept; for "a,b,c" where b belongs to another user, ownIds is
                // ["a","c"]. Duplicate ids are kept.
                List<string> ownIds = ids.Where(i => { RemindEntity r = _remindProxy.GetRemindById(i); return r != null && r.OwnerId == curUserId; }).ToList();

                // The proxy is not called when none of the ids are owned.
                if (ownIds.Count > 0)
                {
                    _remindProxy.RemoveReminds(ownIds);
                }

                // The log records how many ids were owned, and the response is still 200 with the
                // done message when that count is zero.
                OperateRecorder.AddLog(Session["UserId"] as string, Session["User"] as string, "NN_MSG_NOTIFY_DEL", ownIds.Count.ToString());

                // 设置状态码
                ajaxRespon.StatusCode = 200;

                // 设置返回数据
                ajaxRespon.Message = LangHelper.GetLangByKey(null, "NN_REMIND_DEL_DONE", "");
            }
            else
            {
                // 设置返回信息
                ajaxRespon.Message = LangHelper.GetLangByKey(null, "NN_REMIND_DEL_FAIL", "");
            }
            
            // 发送消息
            Response.Write(ajaxRespon.String2Json());
        }

        /// <summary>
        /// 更新信息通知
        /// </summary>
        /// <param name="formCol">前端传递的表单数据</param>
        [Login]
        [HttpPost]
        public void UpdateRemind(FormCollection formCol)
        {
            // 用于响应信息
            AjaxResponse ajaxRespon = new AjaxResponse();

            // 设置为错误信息
            ajaxRespon.StatusCode = 500;

            // 获取信息通知Id
            string id = formCol["id"];

            // 获取信息通知信息
            RemindEntity remind = JsonConvert.DeserializeObject<RemindEntity>(formCol["remind"]);

            // 是否匹配规则
            if (id != null && id.Trim().Length > 0 && IsNotifyMatchRules(remind))
            {
                // 查找对应的原始信息通知
                RemindEntity originalRemind = _remindProxy.GetRemindById(id);

                // If the record is missing or owned by someone else, nothing is changed, the
                // status stays 500 and Message is left unset, because the else branch only covers
                // a missing id or a failed rule check.
                if (originalRemind != null && originalRemind.OwnerId == (Session["UserId"] as string))
                {
                    // Owner, Id and creation time come from the stored record, so values posted
                    // for these fields cannot move or re-date the record.
                    remind.OwnerId = originalRemind.OwnerId;

                    remind.Id = originalRemind.Id;

                    // 设置创建时间
                    remind.CreateTime = originalRemind.CreateTime;

                    // The same encoding as in AddRemind is applied, and it also runs after the
                    // length check.
                    remind.Topic = Server.HtmlEncode(remind.Topic);
                    remind.Message = Server.HtmlEncode(remind.Message);
                    
                    // 修改信息通知
                    _remindProxy.UpdateRemind(remind);

                    OperateRecorder.AddLog(Session["UserId"] as string, Session["User"] as string, "NN_MSG_NOTIFY_CHG", remind.Topic);

                    // 设置状态码
                    ajaxRespon.StatusCode = 200;

                    // 设置返回数据
                    ajaxRespon.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(remind);
                }
            }
            else
            {
                // 设置返回信息
                ajaxRespon.Message = LangHelper.GetLangByKey(null, "NN_REMIND_EDIT_FAIL", "");
            }
            
            // 发送消息
            Response.Write(ajaxRespon.String2Json());
        }

        /// <summary>
        /// 弹出第一个信息通知
        /// </summary>
        [HttpGet]
        public void GetDialogRemind()
        {
            // 用于响应信息
            AjaxResponse ajaxRespon = new AjaxResponse();
            // Only this endpoint fills Controller and Action on its response.
            ajaxRespon.Controller = "Remind";
            ajaxRespon.Action = "GetDialogRemind";

            // 400 is what the client receives when no notification is available.
            ajaxRespon.StatusCode = 400;

            List<RemindEntity> reminds = new List<RemindEntity>();

            // This action has no [Login] filter, so a request without a session user falls into
            // the logged-out branch below.
            string loginUser = Session["User"] as string;

            // 传过来的账号Id（没有为""）
            string userId = Session["TrueUserId"] as string;
            // When TrueUserId is missing, "All" is passed as the user filter.
            userId = userId ?? "All";

            // The first argument is 0 without a logged-in user and 1 with one, and the current
            // local time is passed as a "yyyy-MM-dd HH:mm:ss" string.
            if (string.IsNullOrEmpty(loginUser))
            {
                // 未登录状态
                reminds = _remindProxy.SearchOneReminds(0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userId);
            }
            else
            {
                // 登录状态
                reminds = _remindProxy.SearchOneReminds(1, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), userId);
            }


            if (reminds != null && reminds.Count > 0)
            {
                // Only the first match is sent, even if the proxy returns several.
                RemindEntity remind = reminds.FirstOrDefault();

                ajaxRespon.StatusCode = 200;
                ajaxRespon.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(remind);
            }

            Response.Write(ajaxRespon.String2Json());
        }

        /// <summary>
        /// 是否符合信息通知规则
        /// </summary>
        /// <param name="remind">信息通知实体对象</param>
        /// <returns>布尔</returns>
        private bool IsNotifyMatchRules(RemindEntity remind)
        {
            if (remind == null)
            {
                return false;
            }
            // Because of the null-conditional operator, a null Topic gives null, null > 16 is
            // false, and the check passes; length is counted after trimming, so "  abc  " counts
            // as 3.
            if (remind.Topic?.Trim().Length > 16)
            {
                return false;
            }
            // A null EndValidTime passes this check, and an end earlier than the start is
            // rejected.
            if (remind.EndValidTime?.CompareTo(remind.StartValidTime) < 0)
            {
                return false;
            }
            // A start earlier than the current time is rejected, so updating a record whose start
            // has already passed fails this check; a null start passes.
            if(remind.StartValidTime?.CompareTo(TimeUtil.CurrentTime) < 0)
            {
                return false;
            }

            return true;
        }
    }
}
