using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Mvc;
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.Auth;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Mail;
using BelsaRix.Utils;
using MiraLin.Entity.Account;
using MiraLin.Entity.Token;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// Sign-in, sign-out, the first administrator, password change and reset by mail. A signed-in
    /// session holds User, UserId (the owning account), TrueUserId (the signed-in account), PUser
    /// (the owner's user name), Priority and LastActiveTime.
    /// </summary>
    [Initialize]
    public class AccountController : Controller
    {
        private const int TOKEN_VALID_SECONDS = 24 * 3600;
        private AccountProxy _accProxy = new AccountProxy();
        private LoginStatusProxy _loginStatusProxy = new LoginStatusProxy();

        public ActionResult Login()
        {
            ViewBag.AdministratorExist = _accProxy.AdministratorExist();
            return View();
        }

        /// <summary>
        /// The sign-in form: on success to the home page, otherwise the form again with the reason.
        /// </summary>
        [HttpPost]
        public ActionResult Login(FormCollection formCol)
        {
            AjaxResponse ajaxResponse = SignIn(formCol["UserName"], formCol["PassWord"], formCol["loginType"]);
            if (ajaxResponse.StatusCode == 200)
                return Redirect("/" + Thread.CurrentThread.CurrentUICulture.Name + "/Home/Index");
            ViewBag.AdministratorExist = true;
            ViewBag.Message = ajaxResponse.Message;
            return View();
        }

        /// <summary>
        /// Sign-in for programs (another server's system transfer): the same check, answered as JSON.
        /// </summary>
        [HttpPost]
        public void RenviraLogin(FormCollection formCol)
        {
            Response.Write(SignIn(formCol["UserName"], formCol["PassWord"], formCol["loginType"]).String2Json());
        }

        /// <summary>
        /// Creates the first administrator while none exists.
        /// </summary>
        [HttpPost]
        public void RegisterAdministrator(FormCollection formCol)
        {
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "Account";
            ajaxResponse.Action = "Login";
            ajaxResponse.StatusCode = 400;
            string username = formCol["UserName"];
            string password = formCol["PassWord"];
            AccountHandler handler = new AccountHandler();
            if (_accProxy.AdministratorExist())
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "RG_MSG_ACC_EXIST", "");
            else if (username == null || username.Trim().Length == 0 || !new AuthTicketAttribute().ValidatePassword(password))
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_TIP_PWD_FMT", "");
            else if (!handler.IsEmailValid(formCol["Email"]))
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "AM_MSG_EMAIL", "");
            else
            {
                username = username.Trim();
                AccountEntity account = new AccountEntity();
                account.Username = username;
                account.Password = Encrypt.PasswordHash(username, password);
                account.Email = formCol["Email"];
                account.Priority = AccountPriority.Administrator;
                account.CreateTime = TimeUtil.CurrentTime;
                account.LastLang = Thread.CurrentThread.CurrentUICulture.Name;
                _accProxy.AddUser(account);
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            Response.Write(ajaxResponse.String2Json());
        }

        public ActionResult Logout()
        {
            string username = Session["User"] as string;
            if (username != null)
                _loginStatusProxy.DeleteLoginStatusByUsername(username);
            Session.Abandon();
            return Redirect("/" + Thread.CurrentThread.CurrentUICulture.Name + "/Account/Login");
        }

        [Login]
        public ActionResult AccountSetting()
        {
            return View(_accProxy.GetAccount(Session["User"] as string));
        }

        [Login]
        [HttpPost]
        public void ChangePassword(FormCollection formCol)
        {
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "Account";
            ajaxResponse.Action = "AccountSetting";
            ajaxResponse.StatusCode = 400;
            AccountEntity account = _accProxy.GetAccount(Session["User"] as string);
            string newPassword = formCol["NewPassword"];
            if (account == null || account.Password != Encrypt.PasswordHash(account.Username, formCol["OldPassword"] ?? ""))
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_MSG_LOGIN_FAIL", "");
            else if (!new AuthTicketAttribute().ValidatePassword(newPassword))
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_TIP_PWD_FMT", "");
            else
            {
                _accProxy.ChangePassword(account.Username, Encrypt.PasswordHash(account.Username, newPassword));
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "AM_MSG_PWD_CHG_DONE", "");
            }
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// Mails a reset link to each account registered with the e-mail address.
        /// </summary>
        [HttpPost]
        public void ForgetPassword(FormCollection formCol)
        {
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "Account";
            ajaxResponse.Action = "Login";
            ajaxResponse.StatusCode = 400;
            string email = formCol["Email"];
            List<AccountEntity> accounts = _accProxy.GetAccountsByEmail(email);
            if (accounts == null)
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "AM_MSG_EMAIL", "");
            else
            {
                TokenProxy tokenProxy = new TokenProxy();
                string culture = Thread.CurrentThread.CurrentUICulture.Name;
                bool sent = true;
                foreach (AccountEntity account in accounts)
                {
                    TokenEntity token = new TokenEntity();
                    token.UserId = account.IdString;
                    token.Type = TokenType.Email;
                    token.Value = Guid.NewGuid().ToString("N");
                    token.Timestamp = TimeUtil.CurrentTimeStamp;
                    tokenProxy.AddTokens(new List<TokenEntity> { token });
                    string url = Request.Url.GetLeftPart(UriPartial.Authority) + "/" + culture
                        + "/Account/ResetPassword?id=" + token.IdString + "&value=" + token.Value;
                    sent &= new MailSender().SendResetPwdMessage(url, email, account.LastLang ?? culture);
                }
                ajaxResponse.StatusCode = sent ? 200 : 500;
                ajaxResponse.Message = LangHelper.GetLangByKey(null, sent ? "LI_MSG_MAIL_SENT" : "DV_MSG_FAIL_OP", "");
            }
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// The page a reset link opens.
        /// </summary>
        public ActionResult ResetPassword(string id, string value)
        {
            ViewBag.Valid = GetValidToken(id, value) != null;
            return View();
        }

        [HttpPost]
        public void ResetPassword(FormCollection formCol)
        {
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "Account";
            ajaxResponse.Action = "ResetPassword";
            ajaxResponse.StatusCode = 400;
            TokenEntity token = GetValidToken(formCol["id"], formCol["value"]);
            AccountEntity account = token == null ? null : _accProxy.GetAccountById(token.UserId);
            string password = formCol["PassWord"];
            if (account == null)
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_MSG_TOKEN_INVALID", "");
            else if (!new AuthTicketAttribute().ValidatePassword(password))
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_TIP_PWD_FMT", "");
            else
            {
                _accProxy.ChangePassword(account.Username, Encrypt.PasswordHash(account.Username, password));
                new TokenProxy().RemoveTokens(new List<string> { token.IdString });
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "AM_MSG_PWD_CHG_DONE", "");
            }
            Response.Write(ajaxResponse.String2Json());
        }

        private TokenEntity GetValidToken(string id, string value)
        {
            MongoDB.Bson.ObjectId objectId;
            if (id == null || !MongoDB.Bson.ObjectId.TryParse(id, out objectId))
                return null;
            TokenEntity token = new TokenProxy().GetTokenById(id);
            if (token == null || token.Value != value || TimeUtil.CurrentTimeStamp - token.Timestamp > TOKEN_VALID_SECONDS)
                return null;
            return token;
        }

        /// <summary>
        /// Checks the stored password hash, MD5(MD5(username) + MD5(password)), and writes the
        /// session. An account signed in elsewhere is refused unless loginType is "force", which
        /// ends the other session.
        /// </summary>
        private AjaxResponse SignIn(string username, string password, string loginType)
        {
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "Account";
            ajaxResponse.Action = "Login";
            ajaxResponse.StatusCode = 400;
            AccountEntity account = username == null ? null : _accProxy.GetAccount(username.Trim());
            if (account == null || account.Password != Encrypt.PasswordHash(account.Username, password ?? ""))
            {
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_MSG_LOGIN_FAIL", "");
                return ajaxResponse;
            }
            LoginStatusEntity online = _loginStatusProxy.GetLoginStatusByUsername(account.Username);
            if (online != null && online.IdCookie != Session.SessionID && new AccountHandler().IsAccountOnline(online))
            {
                if (loginType != "force")
                {
                    ajaxResponse.StatusCode = 409;
                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_MSG_ONLINE", "");
                    return ajaxResponse;
                }
            }
            _loginStatusProxy.DeleteLoginStatusByUsername(account.Username);

            AccountEntity owner = account;
            if (account.ParentId != null && account.ParentId.Trim().Length > 0)
                owner = _accProxy.GetAccountById(account.ParentId) ?? account;
            Session["User"] = account.Username;
            Session["UserId"] = owner.IdString;
            Session["TrueUserId"] = account.IdString;
            Session["PUser"] = owner.Username;
            Session["Priority"] = account.Priority;
            Session["LastActiveTime"] = TimeUtil.CurrentTimeStamp;

            LoginStatusEntity status = new LoginStatusEntity();
            status.OwnerId = account.IdString;
            status.Username = account.Username;
            status.LoginTime = TimeUtil.CurrentTime;
            status.LastTime = TimeUtil.CurrentTimeStamp;
            status.IdCookie = Session.SessionID;
            status.Ip = Request.UserHostAddress;
            _loginStatusProxy.AddLoginStatus(status);

            account.LastLang = Thread.CurrentThread.CurrentUICulture.Name;
            _accProxy.UpdateAccount(account);

            ajaxResponse.StatusCode = 200;
            ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            return ajaxResponse;
        }
    }
}
