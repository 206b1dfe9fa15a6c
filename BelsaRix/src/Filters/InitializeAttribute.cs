using System.Globalization;
using System.Threading;
using System.Web.Mvc;

namespace BelsaRix.Filters
{
    /// <summary>
    /// Sets the request's culture from the route's {culture} segment (en-US or zh-CN), which
    /// LangHelper, Translator and AjaxResponse.Lang read from the current thread.
    /// </summary>
    public class InitializeAttribute : ActionFilterAttribute
    {
        public const string DEFAULT_CULTURE = "en-US";
        private static readonly string[] CULTURES = { "en-US", "zh-CN" };

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            string culture = filterContext.RouteData.Values["culture"] as string;
            if (System.Array.IndexOf(CULTURES, culture) < 0)
                culture = DEFAULT_CULTURE;
            CultureInfo cultureInfo = CultureInfo.GetCultureInfo(culture);
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
            Thread.CurrentThread.CurrentCulture = cultureInfo;
        }
    }
}
