/*
 * Runs before every action it decorates and does two things. First, inside the
 * TimeUtil.IsDeepNight window, it checks the SSL certificates and renews them when they are not
 * valid. A static flag keeps later requests from starting the same check while one is in progress.
 * Then it reads the URL redirect list from its config file and sends the client to the destination
 * of the first matching rule.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using BelsaRix.Config;
using BelsaRix.Filters;
using BelsaRix.Utils;
using BelsaRix.Maintain.Ssl;
using BelsaRix.Modules.Log;

namespace BelsaRix.Filters
{
    /// <summary>
    /// 每次http请求都进过的Filter
    /// 添加过滤器用于检测url重定向
    /// </summary>
    public class UrlAttribute : ActionFilterAttribute
    {
        private static bool IsSSLRenewing = false;

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            //检测是否在凌晨，添加证书更新方法
            if (TimeUtil.IsDeepNight && !IsSSLRenewing)
            {
                // The flag is set before the work and cleared after the catch, so a failed renewal
                // still releases it for later requests.
                IsSSLRenewing = true;
                try
                {
                    SSLManager manager = new SSLManager();
                    Logger.Trace("SSLRenewDebug", "try to renew ssl certificates", LogType.DEBUG);
                    // Renew runs only when CheckValidity reports false; a still-valid certificate
                    // costs just the check.
                    if (!manager.CheckValidity())
                    {
                        Logger.Trace("SSLRenewDebug", "start renew ssl certificates", LogType.DEBUG);
                        manager.Renew();
                        Logger.Trace("SSLRenewDebug", "finished renew ssl certificates", LogType.DEBUG);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Trace("SSLRenewDebug", "renew ssl certificates failed: " + ex.Message, LogType.ERROR);
                }
                IsSSLRenewing = false;
            }

            HttpContextBase context = filterContext.HttpContext;
            HttpResponseBase response = context.Response;
            HttpRequestBase request = context.Request;

            // The config file is read again on every request, so edits to the redirect list take
            // effect without a restart.
            UrlConfigList urlList = UrlConfigList.Read(UrlConfigList.URL_CONFIG_FILE);
            if (urlList != null && urlList.Count > 0)
            {
                string url = request.Url.AbsoluteUri;
                foreach (UrlRedirect url2 in urlList)
                {
                    // The match is a plain substring test on the absolute URL, so rule order
                    // decides: source "/shop" also catches ".../shop/cart". Rules with a blank
                    // destination are skipped.
                    if (url.Contains(url2.SourceUrl) && url2.DestinationUrl != null && url2.DestinationUrl.Trim().Length > 0)
                    {
                        //重定向
                        response.Redirect(url2.DestinationUrl);
                        // End stops the request, and the return skips the base filter, so no later
                        // processing happens for a redirected request.
                        response.End();
                        return;
                    }
                }
            }

            base.OnActionExecuting(filterContext);
        }
    }
}
