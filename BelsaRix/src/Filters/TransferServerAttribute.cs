/*
 * While the static IsTransfering flag is on, every action outside the SystemTransfer controller is
 * blocked before it runs: ajax calls get a 500 status with an empty body, and page requests are
 * redirected to the Upgrading page under the current UI culture. Requests that do reach
 * SystemTransfer stamp the session's LastActiveTime. The flag is static, so one setter switches
 * the whole application.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using BelsaRix.Config;
using BelsaRix.Filters;
using BelsaRix.Utils;
using System.Threading;

namespace BelsaRix.Filters
{
    /// <summary>
    /// 迁移服务器期间对url的拦截器
    /// @desc: 只允许访问SystemTransfer控制器
    /// </summary>
    public class TransferServerAttribute : ActionFilterAttribute
    {
        /// <summary>
        /// 是否正在迁移
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is transfering; otherwise, <c>false</c>.
        /// </value>
        public static bool IsTransfering { get; set; }


        /// <summary>
        /// Called before the action method is invoked.
        /// 在action方法执行前被调用
        /// </summary>
        /// <param name="filterContext">在action方法执行前调用的方法，用于限制用户访问action方法</param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (IsTransfering)
            {
                // The controller name is compared case-sensitively, so only the exact value
                // "SystemTransfer" passes through.
                string controllerName = filterContext.RouteData.Values["controller"].ToString();
                if (controllerName != "SystemTransfer")
                {
                    //判断是否ajax请求
                    if (filterContext.HttpContext.Request.IsAjaxRequest())
                    {
                        // The custom reason phrase lets ajax callers tell this block apart from
                        // other errors, and setting Result stops the action from running.
                        filterContext.HttpContext.Response.Status = "500 System Transfering";
                        filterContext.Result = new EmptyResult();
                    }
                    else
                    {
                        //重定向
                        string currentCultureName = Thread.CurrentThread.CurrentUICulture.Name;
                        if (currentCultureName == null) currentCultureName = "en-US";
                        filterContext.HttpContext.Response.Clear();
                        // For an en-US culture this gives "/en-US/SystemTransfer/Upgrading";
                        // Redirect(url) without a second argument also ends the response.
                        filterContext.HttpContext.Response.Redirect("/" + currentCultureName + "/SystemTransfer/Upgrading");
                    }
                }
                else filterContext.HttpContext.Session["LastActiveTime"] = TimeUtil.CurrentTimeStamp;
            }

            base.OnActionExecuting(filterContext);
        }
    }
}
