/*
 * Serves the role management page and its AJAX calls for roles stored as PermissionEntity records,
 * all scoped to the session's UserId as owner. Each action writes an AjaxResponse or TableData as
 * JSON straight to the response instead of returning a result. Deleting and updating first check
 * through BelongsToOwner that the role belongs to the session owner, and deleting a role also
 * deletes the accounts listed in its RFA entry before the RFA entries and the roles are removed.
 * Role additions, changes and deletions are logged through OperateRecorder under language keys.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using MiraLin.Entity.Account;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace BelsaRix.Controllers
{
    [BelsaRix.Filters.Initialize]
    [BelsaRix.Filters.Url]
    [BelsaRix.Filters.Login]
    public class RoleMgmtController : Controller
    {
        private PermissionProxy _permProxy = null;
        private RFAProxy _rfaProxy = null;
        public RoleMgmtController()
        {
            _permProxy = new PermissionProxy();
            _rfaProxy = new RFAProxy();
        }

        public ActionResult RoleManagement()
        {
            return View();
        }

        /// <summary>
        /// False both when the id matches no role and when the role has another owner, so callers
        /// treat unknown and foreign ids alike.
        /// </summary>
        private bool BelongsToOwner(string ownerId, string permissionId)
        {
            PermissionEntity existing = _permProxy.GetPermissionById(permissionId);
            return existing != null && existing.OwnerId == ownerId;
        }

        public void DeleteRoles(FormCollection formCol)
        {
            // The ids arrive as one comma-separated value; a missing field leaves idArr null.
            string[] idArr = Request["roleIds[]"]?.Split(',');
            AjaxResponse response = new AjaxResponse();
            response.Controller = "RoleMgmt";
            response.Action = "RoleManagement";
            string ownerId = (string)Session["UserId"];
            if (idArr != null)
            {
                // Drops every id the session owner does not own, so a request holding only foreign
                // or unknown ids ends as 400.
                idArr = idArr.Where(id => BelongsToOwner(ownerId, id)).ToArray();
            }
            if (idArr != null && idArr.Length > 0)
            {
                string userName = (string)Session["User"];
                // A single deleted role is logged by its name, several by their count.
                if (idArr.Length == 1)
                {
                    PermissionEntity permission = _permProxy.GetPermissionById(idArr[0]);
                    OperateRecorder.AddLog(ownerId, userName, "RM_ROLE_DEL_LOG", permission.RoleName);
                }
                else
                {
                    OperateRecorder.AddLog(ownerId, userName, "RM_ROLE_MULTI_DEL", "" + idArr.Length);
                }
                BelsaRix.Modules.Auth.AccountKiller killer = new BelsaRix.Modules.Auth.AccountKiller();
                // Accounts are found through each role's RFA entry, so this loop has to run before
                // the RFA entries are deleted below.
                foreach (string pId in idArr)
                {
                    RFAEntity rfaEntity = _rfaProxy.GetRFAByPermissionId(ownerId, pId);
                    if (rfaEntity != null && rfaEntity.AccountIds != null)
                    {
                        killer.DeleteAccounts(rfaEntity.AccountIds);
                    }
                }
                // RFA entries are deleted before the roles they point to.
                _rfaProxy.DeleteRFAsByPermissionId(idArr.ToList<string>());
                _permProxy.DeletePermissions(idArr.ToList<string>());
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "RM_ROLE_DEL_SUC");
            }
            else
            {
                response.StatusCode = 400;
            }
            Response.Write(response.String2Json());
        }

        public void UpdatePermission(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "RoleMgmt";
            response.Action = "RoleManagement";
            string userName = (string)Session["User"];
            string ownerId = (string)Session["UserId"];
            PermissionEntity permission = JsonConvert.DeserializeObject<PermissionEntity>(Request["permission"]);
            // The role id comes from the form field id and the new content from the JSON field
            // permission; a null deserialisation or an id not owned by the session user gives 400.
            if (permission == null || !BelongsToOwner(ownerId, formCol["id"]))
            {
                response.StatusCode = 400;
            }
            else
            {
                // Id, owner and CreateTime are set on the server side, so the JSON cannot retarget
                // another role or owner; CreateTime becomes the time of this update.
                permission.Id = new ObjectId(formCol["id"]);
                permission.OwnerId = ownerId;
                permission.CreateTime = Utils.TimeUtil.CurrentTime;
                _permProxy.UpdatePermission(permission);
                OperateRecorder.AddLog(ownerId, userName, "RM_ROLE_CHG_LOG", permission.RoleName);
                response.StatusCode = 200;
                response.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(permission);
            }
            Response.Write(response.String2Json());
        }

        public void GetPermission(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "RoleMgmt";
            response.Action = "RoleManagement";
            // Stays 500 when the owner has no roles, so an empty list reaches the client as an
            // error.
            response.StatusCode = 500;
            string userName = (string)Session["User"];
            string ownerId = (string)Session["UserId"];
            List<PermissionEntity> permissions = _permProxy.GetPermissionByOwnerId(ownerId);
            if (permissions != null && permissions.Count > 0)
            {
                response.StatusCode = 200;
                response.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(permissions);
            }
            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void GetRoleByPage(FormCollection formCol)
        {
            TableData<PermissionEntity> data = new TableData<PermissionEntity>();
            // start is a row offset turned into a page index by integer division by 100: start 250
            // gives page 2. int.Parse throws when start is missing or not a number.
            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string ownerId = (string)Session["UserId"];
            List<PermissionEntity> permissions = null;
            // A blank or missing search lists all of the owner's roles; otherwise the search text
            // filters them.
            if (search == null || search.Trim().Length == 0)
                permissions = _permProxy.GetPermissionByOwnerId(ownerId, page, order, orderType);
            else
                permissions = _permProxy.SearchPermissionByOwnerId(ownerId, page, search, order, orderType);
            if (permissions != null && permissions.Count > 0)
            {
                // Both totals come from the same count for the same search, so filtered and total
                // are equal; with no rows they keep whatever TableData sets itself.
                data.recordsFiltered = data.recordsTotal = _permProxy.CountPermissionByOwnerId(ownerId, search);
                data.data = permissions;
            }
            Response.Write(data.String2Json());
        }

        public void AddPermission(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "RoleMgmt";
            response.Action = "RoleManagement";
            string userName = (string)Session["User"];
            string ownerId = (string)Session["UserId"];
            PermissionEntity permission = JsonConvert.DeserializeObject<PermissionEntity>(Request["permission"]);
            if(permission == null)
            {
                response.StatusCode = 500;
            }
            else
            {
                // Role names are unique per owner: an existing name gives 500 with a localized
                // message and nothing is stored.
                if (_permProxy.GetPermissionByRoleName(ownerId, permission.RoleName) == null)
                {
                    permission.OwnerId = ownerId;
                    permission.CreateTime = Utils.TimeUtil.CurrentTime;
                    _permProxy.AddPermission(permission);
                    // Reloads the stored role by the id that AddPermission left on it, so the
                    // response shows what was saved.
                    permission = _permProxy.GetPermissionById(permission.IdString);
                    OperateRecorder.AddLog(ownerId, userName, "RM_ROLE_ADD_LOG", permission.RoleName);
                    response.StatusCode = 200;
                    response.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(permission);
                }
                else
                {
                    response.StatusCode = 500;
                    response.Message = LangHelper.GetLangByKey(null, "RM_MSG_ROLE_EXIST");
                }
            }
            Response.Write(response.String2Json());
        }
    }
}
