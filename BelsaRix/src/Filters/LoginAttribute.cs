using System.Web.Mvc;
using BelsaRix.Utils;
using MiraLin.Entity.Account;

namespace BelsaRix.Filters
{
    /// <summary>
    /// Refuses a request without a signed-in session, or whose sign-in was ended elsewhere (a
    /// forced sign-in of the same account, a deleted account): an ajax request gets 401, a page
    /// request is sent to the sign-in page. A signed-in request refreshes its activity time.
    /// </summary>
    public class LoginAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var session = filterContext.HttpContext.Session;
            string user = session == null ? null : session["User"] as string;
            LoginStatusProxy statusProxy = new LoginStatusProxy();
            LoginStatusEntity status = user == null ? null : statusProxy.GetLoginStatusByUsername(user);
            if (status == null || status.IdCookie != session.SessionID)
            {
                if (session != null)
                    session.Clear();
                if (filterContext.HttpContext.Request.IsAjaxRequest())
                    filterContext.Result = new HttpStatusCodeResult(401, "Login Required");
                else
                    filterContext.Result = new RedirectResult("/" + (filterContext.RouteData.Values["culture"] ?? InitializeAttribute.DEFAULT_CULTURE) + "/Account/Login");
                return;
            }
            session["LastActiveTime"] = TimeUtil.CurrentTimeStamp;
            statusProxy.UpdateLoginStatusTime(status.OwnerId, TimeUtil.CurrentTimeStamp);
        }
    }
}
