using System.Web.Mvc;
using BelsaRix.Utils;

namespace BelsaRix.Filters
{
    /// <summary>
    /// Refuses a request without a signed-in session: an ajax request gets 401, a page request is
    /// sent to the sign-in page. A signed-in request refreshes Session["LastActiveTime"].
    /// </summary>
    public class LoginAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var session = filterContext.HttpContext.Session;
            string user = session == null ? null : session["User"] as string;
            if (user == null || user.Trim().Length == 0)
            {
                if (filterContext.HttpContext.Request.IsAjaxRequest())
                    filterContext.Result = new HttpStatusCodeResult(401, "Login Required");
                else
                    filterContext.Result = new RedirectResult("/" + (filterContext.RouteData.Values["culture"] ?? InitializeAttribute.DEFAULT_CULTURE) + "/Account/Login");
                return;
            }
            session["LastActiveTime"] = TimeUtil.CurrentTimeStamp;
        }
    }
}
