/*
 * Logs the stack trace of each unhandled MVC exception through the shared NLog logger, without
 * calling the base handler.
 */
using System.Web.Mvc;

namespace BelsaRix
{
    public class GlobalExceptionFilterAttribute : HandleErrorAttribute
    {
        // Methods
        public override void OnException(ExceptionContext context)
        {
            var exception = context.Exception;
            NLogLogger.Instance.Error(exception.StackTrace);
        }
    }
}
