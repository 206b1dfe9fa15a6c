/*
 * Handles AJAX posts for the user list page: updating, deleting, adding and paging users. Each
 * action writes an AjaxResponse or TableData as JSON straight to the response instead of returning
 * a view. Every action reads the acting account from the session and builds a per-call handler
 * with it. The DOA proxy made in the constructor is shared by UpdateUser and AddUser, which keep
 * the DOA record's device MAC lists in step with the user's. Multi-value fields posted under keys
 * ending in "[]" are read as comma-joined strings and split on commas, and successful changes are
 * recorded through OperateRecorder with a message key and a name or count.
 */
using BelsaRix.Filters;
using BelsaRix.Middleware;
using BelsaRix.Models;
using BelsaRix.Modules.CardManagement;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.UserManagement;
using BelsaRix.Utils;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.User;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using BelsaRix.Modules.Auth;
using System.Web.Script.Serialization;
using BelsaRix.Modules.I18n;
using System;
using System.Collections.Specialized;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Login]
    [Url]
    public class UserController : Controller
    {
        /// <summary>
        /// Shared by UpdateUser and AddUser; it is created in the constructor rather than per
        /// action.
        /// </summary>
        private DOAProxy _doaProxy = null;

        public UserController()
        {
            _doaProxy = new DOAProxy();
        }

        /// <summary>
        /// Renders the page that posts to the actions below; their JSON responses name this action
        /// in their Action field.
        /// </summary>
        public ActionResult Users()
        {
            return View();
        }

        [HttpPost]
        public void UpdateUser(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "User";
            response.Action = "Users";
            // Acting account from the session, passed to UserProxy for the lookup and update
            // below.
            string curUserId = (string)Session["UserId"];
            string userName = ((NameValueCollection)formCol)["username"];
            string userId = ((NameValueCollection)formCol)["userId"];
            string phone = ((NameValueCollection)formCol)["phone"];
            // Values posted as egsMacs[] are read here as one comma-joined string, so "m1,m2"
            // becomes two MACs below.
            string egsMacStr = Request["egsMacs[]"];
            string phoneMacStr = Request["phoneMacs[]"];
            string[] egsMacs = new string[0];
            string[] phoneMacs = new string[0];
            // The length check keeps an empty field as an empty array; splitting "" would instead
            // yield one empty MAC.
            if (egsMacStr != null && egsMacStr.Length > 0)
            {
                egsMacs = egsMacStr.Split(',');
            }
            if (phoneMacStr != null && phoneMacStr.Length > 0)
            {
                phoneMacs = phoneMacStr.Split(',');
            }
            UserProxy userHandler = new UserProxy(curUserId);
            UserEntity u = userHandler.GetUserById(userId);
            // An unknown userId leaves everything untouched and answers 400.
            if (u != null)
            {
                u.UserName = userName;
                u.Phone = phone;
                // Both MAC lists are replaced wholesale with the posted ones, unlike AddUser,
                // which merges into an existing DOA.
                u.EgsMacList = egsMacs.ToList<string>();
                u.PhoneMacList = phoneMacs.ToList<string>();
                userHandler.UpdateUser(u);
                // The user's DOA record, if one exists, is given the same MAC lists as the user
                // just saved.
                DOAEntity doa = _doaProxy.GetDOAByUserId(u.IdString);
                if (doa != null && (doa.EgsMacList != egsMacs.ToList<string>() || doa.PhoneMacList != phoneMacs.ToList<string>()))
                {
                    doa.EgsMacList = egsMacs.ToList<string>();
                    doa.PhoneMacList = phoneMacs.ToList<string>();
                    _doaProxy.UpdateDOAs(new List<DOAEntity> { doa });
                }
                string curUserName = (string)Session["User"];
                // The log entry carries the new name taken from the form, not the old one.
                OperateRecorder.AddLog((string)Session["UserId"], curUserName, "UM_MSG_USER_CHG", userName, null);
                response.StatusCode = 200;
            }
            else
            {
                response.StatusCode = 400;
            }
            // The action returns void, so the JSON written here is the whole response body.
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void DeleteUsers(FormCollection formCol)
        {
            string idStr = Request["ids[]"];
            // Missing ids[] leaves param null, which ends in 400 with nothing deleted.
            string[] param = idStr != null ? idStr.Split(',') : null;
            AjaxResponse response = new AjaxResponse();
            response.Controller = "User";
            response.Action = "Users";
            if (param != null && param.Length != 0)
            {
                string curUserName = (string)Session["User"];
                string userId = (string)Session["UserId"];
                // Only the first id is read, and it is read before deletion so its name is still
                // available for the single-user log entry below.
                UserProxy UserController = new UserProxy(userId);
                UserEntity u = UserController.GetUserById(param[0]);
                // Order of removal: the user records, then the same users' cards on the EGS
                // devices under the current user name, then their card records.
                UserController.DeleteUsers(param.ToList<string>());
                GenCardManage cardManage = new GenCardManage(userId);
                cardManage.RemoveCardsFromEgs(curUserName, param.ToList<string>(), null);
                GenCardProxy genCardHandler = new GenCardProxy(userId);
                genCardHandler.DeleteUsersCard(param.ToList<string>());

                // One known id logs the user's name. Otherwise only the count is logged, for example "3".
                if (param.Length == 1 && u != null)
                {
                    OperateRecorder.AddLog(userId, curUserName, "UM_MSG_USER_DEL", u.UserName, null);
                    OperateRecorder.AddLog(userId, curUserName, "UM_MSG_USER_CARD_DEL", u.UserName, null);
                }
                else
                {
                    OperateRecorder.AddLog(userId, curUserName, "UM_MSG_USER_DEL_MUL", param.Length + "", null);
                    OperateRecorder.AddLog(userId, curUserName, "UM_MSG_USERS_CARD_DEL", param.Length + "", null);
                }
                response.StatusCode = 200;
            }
            else
            {
                response.StatusCode = 400;
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void AddUser(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "User";
            response.Action = "Users";
            string curUserName = (string)Session["User"];
            string curUserId = (string)Session["UserId"];
            string userName = ((NameValueCollection)formCol)["username"];
            string phone = ((NameValueCollection)formCol)["phone"];
            string egsMacStr = Request["egsMacs[]"];
            string phoneMacStr = Request["phoneMacs[]"];
            string[] egsMacs = new string[0];
            string[] phoneMacs = new string[0];

            if (egsMacStr != null && egsMacStr.Length > 0)
            {
                egsMacs = egsMacStr.Split(',');
            }
            if (phoneMacStr != null && phoneMacStr.Length > 0)
            {
                phoneMacs = phoneMacStr.Split(',');
            }

            // At least one location is required; a request without locationIds[] ends with 400 and
            // nothing is created.
            string locationIdStr = Request["locationIds[]"];
            string[] locationIds = locationIdStr != null ? locationIdStr.Split(',') : null;
            LinkedList<string> qloIds = new LinkedList<string>();
            if (locationIds != null && locationIds.Length != 0)
            {
                foreach (var locationId in locationIds)
                {
                    qloIds.AddLast(locationId);
                }
            }
            if (locationIds == null || qloIds.Count == 0)
            {
                response.StatusCode = 400;
            }
            else
            {
                UserProxy userHandler = new UserProxy(curUserId);
                // A name already present in any of these locations is rejected with the localized
                // UM_TIP_USER_EXIST message.
                if (userHandler.UserExist(userName, qloIds))
                {
                    response.StatusCode = 400;
                    response.Message = LangHelper.GetLangByKey(null, "UM_TIP_USER_EXIST", "");
                }
                else
                {
                    UserEntity u;

                    {
                        // The new user is owned by the acting account and stamped with
                        // TimeUtil.CurrentTime before being stored.
                        u = new UserEntity();
                        u.OwnerId = curUserId;
                        u.UserName = userName;
                        u.Phone = phone;
                        u.EgsMacList = egsMacs.ToList<string>();
                        u.PhoneMacList = phoneMacs.ToList<string>();
                        u.LocationIds = qloIds;
                        u.CreateTime = TimeUtil.CurrentTime;
                        userHandler.AddUsers(new List<UserEntity> { u });
                    }

                    if (u == null)
                    {
                        response.StatusCode = 500;
                    }
                    else
                    {
                        // Looks up this owner's DOA for the same locations; when none exists one
                        // is created for the new user, otherwise the existing one is reassigned to
                        // it.
                        DOAEntity doa = _doaProxy.GetDOAByLocationIds(curUserId, qloIds);
                        if (doa == null)
                        {
                            doa = new DOAEntity();
                            doa.OwnerId = curUserId;
                            doa.UserId = u.IdString;
                            doa.EgsMacList = egsMacs.ToList<string>();
                            doa.PhoneMacList = phoneMacs.ToList<string>();
                            doa.LocationIds = qloIds;
                            doa.CreateTime = TimeUtil.CurrentTime;
                            _doaProxy.AddDOAs(new List<DOAEntity> { doa });
                        }
                        else
                        {
                            doa.UserId = u.IdString;
                            // Merging keeps existing MACs and appends only new ones: existing [A,
                            // B] plus posted [B, C] gives [A, B, C]. A null list is replaced by
                            // the posted MACs.
                            if (doa.EgsMacList != null)
                            {
                                foreach (string mac in egsMacs)
                                {
                                    if (!doa.EgsMacList.Contains(mac))
                                        doa.EgsMacList.Add(mac);
                                }
                            }
                            else
                            {
                                doa.EgsMacList = egsMacs.ToList<string>();
                            }
                            if (doa.PhoneMacList != null)
                            {
                                foreach (string mac in phoneMacs)
                                {
                                    if (!doa.PhoneMacList.Contains(mac))
                                        doa.PhoneMacList.Add(mac);
                                }
                            }
                            else
                            {
                                doa.PhoneMacList = phoneMacs.ToList<string>();
                            }
                            _doaProxy.UpdateDOAs(new List<DOAEntity> { doa });
                        }

                        // EGS and phone MACs are pooled so one device query covers both kinds.
                        List<string> devMacs = new List<string>();
                        if (egsMacs != null && egsMacs.Length != 0)
                            devMacs.AddRange(egsMacs.ToList<string>());
                        if (phoneMacs != null && phoneMacs.Length != 0)
                            devMacs.AddRange(phoneMacs.ToList<string>());
                        if (devMacs.Count > 0)
                        {
                            DeviceProxy deviceController = new DeviceProxy();
                            // Every device found for one of these MACs is flagged Binded and saved
                            // in one batch; MACs with no device are skipped.
                            List<DeviceEntity> devices = deviceController.GetDevicesInMacs(devMacs, "", "");
                            if (devices != null && devices.Count > 0)
                            {
                                foreach (DeviceEntity device in devices)
                                {
                                    device.Binded = true;
                                }
                                deviceController.UpdateDevices(devices);
                            }
                        }

                        OperateRecorder.AddLog(curUserId, curUserName, "UM_MSG_USER_ADD", u.UserName, null);
                        response.StatusCode = 200;
                        // On success the Message carries the new user serialized as JSON.
                        response.Message = new JavaScriptSerializer().Serialize(u);
                    }
                }
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void GetUsersInAddress(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "User";
            response.Action = "Users";
            // Starts at 500 and only becomes 200 when the address has at least one user, so an
            // empty or null result is reported as 500.
            response.StatusCode = 500;

            string curUserId = (string)Session["UserId"];
            string addrId = ((NameValueCollection)formCol)["addrId"];

            UserManage userHandler = new UserManage(curUserId);

            List<UserEntity> users = userHandler.GetUsersInAddress(addrId);
            if (users != null && users.Count > 0)
            {
                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(users);
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void GetUserByPage(FormCollection formCol)
        {
            TableData<UserEntity> tableData = new TableData<UserEntity>();
            // int.Parse throws when start is missing or not numeric. Pages hold 100 rows, so start
            // 250 gives page 2 through integer division.
            int start = int.Parse(((NameValueCollection)formCol)["start"]);
            int page = start / 100;
            string searchKeyword = ((NameValueCollection)formCol)["search"];
            string field = ((NameValueCollection)formCol)["order"];
            string order = ((NameValueCollection)formCol)["orderType"];
            string userId = (string)Session["UserId"];
            // TrueUserId decides the branch and is passed to the agent queries, while the agent
            // handler itself is built with UserId.
            string trueUserId = (string)Session["TrueUserId"];
            List<UserEntity> users = null; long count = 0;
            AccountHandler accHandler = new AccountHandler();
            // Limited agents get users through AgentUserController, which returns the total
            // through count; other accounts page through UserProxy and are counted separately.
            if (accHandler.UserIsLimitAgent(trueUserId))
            {
                AgentUserController userHandler = new AgentUserController(userId);
                // A null or blank keyword lists all users; anything else runs a search with it.
                if (searchKeyword == null || searchKeyword.Trim().Length == 0)
                    users = userHandler.GetUsers(trueUserId, page, field, order, out count);
                else
                    users = userHandler.SearchUsers(trueUserId, page, searchKeyword, field, order, out count);
            }
            else
            {
                UserProxy userHandler = new UserProxy(userId);
                if (searchKeyword == null || searchKeyword.Trim().Length == 0)
                    users = userHandler.GetUsers(page, field, order);
                else
                    users = userHandler.SearchUsers(page, searchKeyword, field, order);
                // The count uses the raw keyword, so it matches the search run above when a
                // keyword was given.
                count = userHandler.CountUsers(searchKeyword);
            }
            // Totals and rows are set only when the page has users; otherwise the TableData is
            // written as constructed.
            if (users != null && users.Count > 0)
            {
                tableData.recordsFiltered = tableData.recordsTotal = count;
                tableData.data = users;
            }
            // The table data is serialized straight into the response body rather than wrapped in
            // an AjaxResponse.
            Response.Write(tableData.String2Json());
        }
    }
}
