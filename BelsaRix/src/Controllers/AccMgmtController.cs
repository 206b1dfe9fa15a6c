/*
 * Handles a logged-in account's management of its own sub-accounts and of its branding logo. Every
 * action reads the caller's id and name from Session["UserId"] and Session["User"] and writes its
 * JSON result straight to the response, mostly as an AjaxResponse whose StatusCode carries the
 * outcome. Sub-account actions go through AccountProxy for account records and through RFAProxy
 * for the per-owner role lists, which hold account ids in AccountIds, so creating or deleting a
 * sub-account also edits those lists. The logo is kept in a CustomEntity owned by the caller and
 * is converted by ImageBuilder on the way in and out.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using MiraLin.Entity.Account;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BelsaRix.Modules.I18n;
using BelsaRix.Utils;
using System.Web.Script.Serialization;
using BelsaRix.Modules.FileIO;
using MongoDB.Bson;
using BelsaRix.Modules.Auth;
using BelsaRix.Modules.Log;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    [Login]
    public class AccMgmtController : Controller
    {
        /// <summary>
        /// The three proxies are built once per controller instance in the constructor, and every
        /// action except GetAllSubAccounts shares them.
        /// </summary>
        private AccountProxy _accProxy = null;
        private CustomProxy _customProxy = null;
        private RFAProxy _rfaProxy = null;

        public AccMgmtController()
        {
            _accProxy = new AccountProxy();
            _customProxy = new CustomProxy();
            _rfaProxy = new RFAProxy();
        }

        #region 账号管理
        public ActionResult AccountManagement()
        {
            return View();
        }

        public void CustomUI(FormCollection formCol)
        {
        }

        [System.Web.Mvc.HttpPost]
        public void GetSubAccByPage(FormCollection formCol)
        {
            // Answers a table request for one page of the caller's direct sub-accounts. The page
            // index is start / 100, so a start of 200 gives skip 2, and a start inside a page such
            // as 150 rounds down to page 1. int.Parse throws if "start" is missing or not a
            // number.
            TableData<AccountEntity> data = new TableData<AccountEntity>();
            int start = int.Parse(formCol["start"]);
            int skip = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string parentId = Session["UserId"] as string;
            List<AccountEntity> accs = null;
            // A null or blank search lists all sub-accounts, and any other search goes to the
            // search query, with the same page, order and orderType in both cases.
            if(search == null || search.Trim().Length == 0)
                accs = _accProxy.GetAccountsByParentId(parentId, skip, order, orderType);
            else
                accs = _accProxy.SearchAccountsByParentId(parentId,skip, search, order, orderType);
            if(accs != null && accs.Count > 0)
            {
                // The total is counted only when the page has rows, and both total and filtered
                // get the same count for the given search. An empty page returns the TableData as
                // constructed.
                data.recordsFiltered = data.recordsTotal = _accProxy.CountAccountsByParentId(parentId, search);
                data.data = accs;
            }
            Response.Write(data.String2Json());
        }

        public void GetCustom(FormCollection formCol)
        {
            // Returns the caller's CustomEntity as JSON inside Message, with status 400 and no
            // message when the caller has none.
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "Account";
            ajaxResponse.Action = "AccountSetting";
            ajaxResponse.StatusCode = 400;
            string username = Session["User"] as string;
            string parentId = Session["UserId"] as string;
            CustomEntity entity = _customProxy.GetCustom(parentId);
            if(entity != null)
            {
                ImageBuilder builder = new ImageBuilder();
                
                // Logo holds whatever CustomLogo stored, and it is turned into a base64 string
                // here before serialization, so the client gets image data rather than the stored
                // value.
                entity.Logo = builder.Image2Base64String(entity.Logo);
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = (new JavaScriptSerializer()).Serialize(entity);
            }
            Response.Write(ajaxResponse.String2Json());
        }

        [System.Web.Mvc.HttpPost]
        public void CustomLogo(FormCollection formCol)
        {
            // Replaces the caller's logo with the base64 image posted in "img". The CustomEntity
            // is created on first use with the caller as owner, so the response is always 200 once
            // UpdateCustom returns.
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "Account";
            ajaxResponse.Action = "AccountSetting";
            ajaxResponse.StatusCode = 400;
            string username = Session["User"] as string;
            string parentId = Session["UserId"] as string;
            string img = formCol["img"];
            CustomEntity entity = _customProxy.GetCustom(parentId);
            if(entity == null)
            {
                entity = new CustomEntity();
                entity.OwnerId = parentId;
                entity.CreateTime = TimeUtil.CurrentTime;
            }
            ImageBuilder builder = new ImageBuilder();
            // Logo gets the value Base64String2Image returns for this owner and the LOGO type, and
            // GetCustom later passes that value back through Image2Base64String.
            entity.Logo = builder.Base64String2Image(img, parentId, ImageType.LOGO);
            _customProxy.UpdateCustom(entity);
            OperateRecorder.AddLog(parentId, username, "AM_LOGO_CHG", null, null);
            ajaxResponse.StatusCode = 200;
            ajaxResponse.Message = LangHelper.GetLangByKey(null, "AM_TIP_LOGO_CHG_DONE", "");
            Response.Write(ajaxResponse.String2Json());
        }

        public void ResetPassword4SubAccount(FormCollection formCol)
        {
            // Sets a new password on one sub-account. The password format is checked first (500
            // with a format tip), then ownership: a missing account or one whose ParentId is not
            // the caller gives 400 with no message.
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "AccMgmt";
            ajaxResponse.Action = "AccountManagement";
            string id = formCol["accId"];
            string password = formCol["password"];
            AuthTicketAttribute auth = new AuthTicketAttribute();
            bool valid = auth.ValidatePassword(password);
            if(valid)
            {
                AccountEntity account = _accProxy.GetAccountById(id);
                if(account == null || account.ParentId != Session["UserId"] as string)
                {
                    ajaxResponse.StatusCode = 400;
                }
                else
                {
                    // Uses the same hash as AddSubAccount, MD5(MD5(username) + MD5(password)), so
                    // a password set here matches one stored at creation.
                    string pwdmd5 = Encrypt.MD5(Encrypt.MD5(account.Username) + Encrypt.MD5(password));
                    // The change and its log entry happen only when the hash differs, but the
                    // caller gets 200 and the done message either way.
                    if(pwdmd5 != account.Password)
                    {
                        _accProxy.ChangePassword(account.Username, pwdmd5);
                        OperateRecorder.AddLog(Session["UserId"] as string, Session["User"] as string, "SAM_ACC_PWD_CHG", account.Username, null);
                    }
                    ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "AM_MSG_PWD_CHG_DONE", "");
                }
            }
            else
            {
                ajaxResponse.StatusCode = 500;
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_TIP_PWD_FMT", "");
            }
            Response.Write(ajaxResponse.String2Json());
        }

        public void DeleteSubAccounts(FormCollection formCol)
        {
            string parentId = Session["UserId"] as string;
            // Ids come from Request["accountIds[]"] as one comma-separated string rather than from
            // formCol. Each id is looked up and kept only if it is an existing sub-account of the
            // caller, so ids that are foreign or unknown are dropped without notice. A missing
            // field leaves Ids null, which gives 400.
            string[] Ids = Request["accountIds[]"]?.Split(',').Where(accId => IsOwnSubAccount(accId, parentId)).ToArray();
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "AccMgmt";
            ajaxResponse.Action = "AccountManagement";
            if(Ids != null && Ids.Length > 0)
            {
                string username = Session["User"] as string;
                //写入日志
                if (Ids.Length == 1)
                {
                    // Logging happens before anything is deleted because the single-delete entry
                    // needs the account's username, which can no longer be read once the record is
                    // gone. Several deletions log only the count.
                    AccountEntity entity = _accProxy.GetAccountById(Ids[0]);
                    if(entity != null)
                        OperateRecorder.AddLog(parentId, username, "SAM_ACC_DEL_DONE", entity.Username, null);
                }   
                else
                {
                    OperateRecorder.AddLog(parentId, username, "SAM_ACC_MUL_DEL", Ids.Length + "", null);
                }
                //如果此账户在线，强制下线
                AccountKiller killer = new AccountKiller(); 
                // The order is kick, then unlink, then delete. Accounts are passed to
                // AccountKiller first, then removed from role lists, and only then are their
                // records deleted.
                killer.DeleteAccounts(Ids.ToList());
                //移除角色集合中的此账户
                List<RFAEntity> permissions = _rfaProxy.GetRFAs();
                if (permissions != null && permissions.Count > 0)
                {
                    foreach (RFAEntity entity in permissions)
                    {
                        if (entity.OwnerId != parentId || entity.AccountIds == null)
                            continue;
                        foreach (string id in Ids)
                        {
                            if (entity.AccountIds.Contains(id))
                            {
                                entity.AccountIds.Remove(id);
                            }
                        }
                        _rfaProxy.UpdateRFA(entity);
                    }
                }
                //删除此账户
                _accProxy.DeleteAccounts(Ids.ToList());
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "SAM_ACC_DEL_SUC", "");
            }
            else
            {
                ajaxResponse.StatusCode = 400;
            }
            Response.Write(ajaxResponse.String2Json());
        }

        private bool IsOwnSubAccount(string accId, string parentId)
        {
            // Costs one account lookup per id, and is called once for each id in the posted list.
            AccountEntity entity = _accProxy.GetAccountById(accId);
            return entity != null && entity.ParentId == parentId;
        }

        public void AddSubAccount(FormCollection formCol)
        {
            // Creates a sub-account from the JSON in Request["account"] and adds it to the
            // caller's role list for roleId. The checks run in order: password format, email
            // format, email already registered, and username taken. Each failure returns 500 with
            // its own message, and a null deserialization returns 500 with none.
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.Controller = "AccMgmt";
            ajaxResponse.Action = "AccountManagement";
            string username = Session["User"] as string;
            string parentId = Session["UserId"] as string;
            string roleId = formCol["roleId"];
            AccountEntity account = Newtonsoft.Json.JsonConvert.DeserializeObject<AccountEntity>(Request["account"]);
            if (account == null)
            {
                ajaxResponse.StatusCode = 500;
                Response.Write(ajaxResponse.String2Json());
                return;
            }
            AuthTicketAttribute auth = new AuthTicketAttribute();
            bool passwordValid = auth.ValidatePassword(account.Password);
            if (passwordValid)
            {
                AccountHandler handler = new AccountHandler();
                if (handler.IsEmailValid(account.Email))
                {
                    if (!handler.IsEmailRegistered(account.Email))
                    {
                        AccountEntity entity = _accProxy.GetAccount(account.Username);
                        if (entity == null)
                        {
                            AccountEntity parent = _accProxy.GetAccountById(parentId);
                            // The new account's priority is one level below the parent's: under a
                            // DOMAIN parent it becomes AGENT, and under an AGENT parent it becomes
                            // NORMAL. For any other parent priority it keeps whatever the posted
                            // JSON set.
                            if (parent.Priority == AccountPriority.DOMAIN)
                            {
                                account.Priority = AccountPriority.AGENT;
                            }
                            else if (parent.Priority == AccountPriority.AGENT)
                            {
                                account.Priority = AccountPriority.NORMAL;
                            }
                            account.CreateTime = TimeUtil.CurrentTime;
                            account.ParentId = parentId;
                            // The plain password is overwritten in place with the stored hash, so
                            // everything after this line, including the response, sees only the
                            // hash.
                            account.Password = Encrypt.MD5(Encrypt.MD5(account.Username) + Encrypt.MD5(account.Password));
                            account.IsAgent = (roleId == "AGENT");
                            _accProxy.AddUser(account);
                            OperateRecorder.AddLog(parentId, username, "SAM_ACC_ADD_DONE", account.Username, null);
                            //加入角色列表
                            bool exist = false;
                            // There is one role list per owner and roleId. If none exists it is
                            // built here and inserted with AddRFA; otherwise the id is appended
                            // and the list is saved with UpdateRFA.
                            RFAEntity rfa = _rfaProxy.GetRFAByPermissionId(parentId, roleId);
                            if (rfa == null)
                            {
                                rfa = new RFAEntity();
                                rfa.CreateTime = TimeUtil.CurrentTime;
                                rfa.OwnerId = parentId;
                                rfa.PermissionId = roleId;
                            }
                            else
                                exist = true;
                            if (rfa.AccountIds == null)
                                rfa.AccountIds = new List<string>();
                            // IdString is read after AddUser, so it is the id the new account has
                            // once stored.
                            rfa.AccountIds.Add(account.IdString);
                            if (exist)
                                _rfaProxy.UpdateRFA(rfa);
                            else
                                _rfaProxy.AddRFA(rfa);
                            ajaxResponse.StatusCode = 200;
                            // Message carries the created account as JSON, with its derived
                            // priority, parent, IsAgent flag and hashed password.
                            ajaxResponse.Message = (new JavaScriptSerializer()).Serialize(account);
                        }
                        else
                        {
                            ajaxResponse.StatusCode = 500;
                            ajaxResponse.Message = LangHelper.GetLangByKey(null, "RG_MSG_ACC_EXIST", "");
                        }
                    }
                    else
                    {
                        ajaxResponse.StatusCode = 500;
                        ajaxResponse.Message = LangHelper.GetLangByKey(null, "AT_TIP_MAIL_REPEAT", "");
                    }
                }
                else
                {
                    ajaxResponse.StatusCode = 500;
                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "AM_MSG_EMAIL", "");
                }
            }
            else
            {
                ajaxResponse.StatusCode = 500;
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "LI_TIP_PWD_FMT", "");
            }

            Response.Write(ajaxResponse.String2Json());
        }

        [System.Web.Mvc.HttpPost]
        public void GetAllSubAccounts()
        {
            // Returns every direct sub-account of the caller in one response, using its own
            // AccountProxy instead of the shared field.
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 500;
            string parentId = Session["UserId"] as string;
            int skip = 0;
            List<AccountEntity> accs = null;
            List<AccountEntity> result = new List<AccountEntity>();
            AccountProxy accountProxy = new AccountProxy();
            // Fetches pages of 100 until a page comes back null or shorter than 100. For example,
            // 250 accounts take three calls returning 100, 100 and 50 rows, while exactly 200
            // accounts take a fourth call that returns no rows.
            do
            {
                accs = accountProxy.GetAccountsByParentId(parentId, skip, null, null);
                if(accs != null && accs.Count > 0)
                    result.AddRange(accs);
                skip++;
            } while (accs != null && accs.Count == 100);
            // With no sub-accounts the status stays 500 and Message holds the no-data text;
            // otherwise the list is serialized by MongoEntitySerialize.
            if (result != null && result.Count > 0)
            {
                ajaxResponse.StatusCode = 200;
                ajaxResponse.Message = FileUtil.MongoEntitySerialize<AccountEntity>(result);
            }
            else
            {
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "SAM_NO_DATA", "");
            }
            Response.Write(ajaxResponse.String2Json());
        }
        #endregion
    }
}
