/*
 * Takes the query string of a GET request, appends the server's local time as a createTime
 * parameter, and passes it to the event service's shared instance; it writes a localized message
 * if the query cannot be read.
 */
using BelsaRix.Filters;
using BelsaRix.Modules.EventHandle;
using BelsaRix.Modules.I18n;
using System;
using System.Web.Mvc;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// 事件控制器
    /// 自身不提供页面并自定义了路由，自己内部负责返回成功
    /// </summary>
    [Initialize]
    public class EventController : Controller
    {
        #region 后台处理

        /// <summary>
        /// HTTP图片活动事件
        /// 保存图片到服务器上
        /// </summary>
        [HttpGet]
        public void ActionEvent()
        {
            string argsStr = null;

            try
            {
                // For "?a=1" this yields "a=1"; with no "?" IndexOf gives -1, so the whole string
                // is kept.
                argsStr = Request.Url.Query.Substring(Request.Url.Query.IndexOf("?") + 1);
            }
            catch
            {
                Response.Write(LangHelper.GetLangByKey(null, "DV_MSG_LOSS_ARGS", ""));
            }

            // An empty or blank query is dropped silently, with no message.
            if (argsStr != null && argsStr.Trim().Length > 0)
            {
                argsStr = argsStr + "&createTime=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                EventHandleService.GetInstance().NewActionEvent(argsStr);
            }
        }

        #endregion
    }
}
