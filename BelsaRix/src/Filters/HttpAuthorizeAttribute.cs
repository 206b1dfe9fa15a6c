using System;
using System.Text;
using System.Web;
using System.Web.Mvc;
using MiraLin.Entity.Account;

namespace BelsaRix.Filters
{
    /// <summary>
    /// HTTP Basic authentication of a CPE on the ACS: the user is an account name and the
    /// password is Encrypt(that name), as handed to the devices in their ManagementServer
    /// settings. The owning account's id is put in HttpContext.Items[OWNER_ID]. A request
    /// without or with wrong credentials gets 401 with a challenge, so the CPE retries.
    /// </summary>
    public class HttpAuthorizeAttribute : FilterAttribute, IAuthorizationFilter
    {
        public const string OWNER_ID = "OwnerId";
        private const string REALM = "Acs";
        private const string BASIC = "Basic ";
        /// <summary>
        /// A CWMP session that authenticated once may leave out the credentials afterwards.
        /// </summary>
        private const string SESSION_OWNER_ID = "AcsOwnerId";

        /// <summary>
        /// The ACS password of an account name: the 16-character MD5 (lowercase hex).
        /// </summary>
        public static string Encrypt(string username)
        {
            return BelsaRix.Utils.Encrypt.MD5_16(username);
        }

        public void OnAuthorization(AuthorizationContext filterContext)
        {
            HttpContextBase context = filterContext.HttpContext;
            string authorization = context.Request.Headers["Authorization"];
            string ownerId = null;
            if (authorization != null)
            {
                AccountEntity account = Authenticate(authorization);
                if (account != null)
                {
                    ownerId = account.IdString;
                    if (context.Session != null)
                        context.Session[SESSION_OWNER_ID] = ownerId;
                }
            }
            else if (context.Session != null)
            {
                ownerId = context.Session[SESSION_OWNER_ID] as string;
            }

            if (ownerId == null)
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"" + REALM + "\"");
                filterContext.Result = new HttpStatusCodeResult(401, "Unauthorized");
                return;
            }
            context.Items[OWNER_ID] = ownerId;
        }

        /// <summary>
        /// The account named in a Basic header whose password is Encrypt of its name, or null.
        /// </summary>
        private static AccountEntity Authenticate(string authorization)
        {
            if (!authorization.StartsWith(BASIC, StringComparison.OrdinalIgnoreCase))
                return null;
            string credentials;
            try
            {
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(BASIC.Length).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }
            int colon = credentials.IndexOf(':');
            if (colon <= 0)
                return null;
            string username = credentials.Substring(0, colon);
            string password = credentials.Substring(colon + 1);

            AccountEntity account = new AccountProxy().GetAccount(username);
            if (account == null || password != Encrypt(account.Username))
                return null;
            return account;
        }
    }
}
