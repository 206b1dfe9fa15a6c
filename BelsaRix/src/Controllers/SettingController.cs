/*
 * Serves the settings pages and their AJAX endpoints: SSL certificate parameters kept in a config
 * file, one mail configuration kept as MailConfig.xml under the ServiceConfig directory, and
 * per-user FDPS credentials that every device and group operation is relayed through by RPC. Each
 * POST action builds an AjaxResponse that starts at status 500 and is raised to 200 only on
 * success. It is written as JSON directly to the response rather than returned as an ActionResult.
 * Permission comes from the session's Priority value and the user from UserId. The FDPS actions
 * share GetFdpsClient, which returns a client only when the user has saved credentials through
 * SetFdpsAccout and a live check passes.
 */
using BelsaRix.Filters;
using BelsaRix.Maintain.Ssl;
using BelsaRix.Models;
using BelsaRix.Modules.FileIO;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Mail;
using BelsaRix.Modules.Rpc;
using BelsaRix.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Mvc;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// 设置
    /// </summary>
    [Initialize]
    [Url]
    [Login]
    public class SettingController : Controller
    {
        #region 变量

        /// <summary>
        /// 自定义信息代理
        /// </summary>
        private MiraLin.Entity.Account.CustomProxy _customProxy = null;

        #endregion

        #region 构造方法

        /// <summary>
        /// 默认构造
        /// </summary>
        public SettingController()
        {
            // Db
            _customProxy = new MiraLin.Entity.Account.CustomProxy();
        }

        #endregion

        #region 前端页面
        /// <summary>
        /// 外联设置
        /// </summary>
        /// <returns>页面 </returns>
        public ActionResult Outreach()
        {
            // Renders the view matching the action name by MVC convention; the page's data is
            // fetched afterwards through the POST actions below.
            return View();
        }

        /// <summary>
        /// 服务设置
        /// </summary>
        /// <returns>页面</returns>
        public ActionResult ServiceConfigure()
        {
            // The mail configuration actions further down (AddMailConfig, UpdateMailConfig,
            // GetMailConfig, DeleteMailConfig) are gated by MayConfigureServices.
            return View();
        }

        /// <summary>
        ///  挂载设置
        /// </summary>
        /// <returns>页面</returns>
        public ActionResult MountManage()
        {
            // Only returns the view; no model is passed, so anything the page shows has to come
            // from separate requests.
            return View();
        }

        #endregion

        #region 后台处理
        /// <summary>
        /// 设置证书
        /// </summary>
        [HttpPost]
        public void SetSsl(FormCollection formCol)
        {
            // 获取参数
            string webDomain = formCol["WebDomain"];
            // Missing form fields come back as null strings here and are rejected by the emptiness
            // checks further down.
            string webRoot = formCol["WebRoot"];
            string email = formCol["Email"];
            // bool.Parse and int.Parse run before the permission check, so a missing or malformed
            // AutoRenew or ValidityDay field throws before any JSON response is written.
            bool autoRenew = bool.Parse(formCol["AutoRenew"]);
            int validityDay = int.Parse(formCol["ValidityDay"]);

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // The status stays 500 with no Message unless every check below passes, so a caller
            // cannot tell a permission failure from bad input.
            ajaxResponse.StatusCode = 500;

            // 权限
            MiraLin.Entity.Account.AccountPriority priority = (MiraLin.Entity.Account.AccountPriority)Session["Priority"];
            // Only an exact match with ACCOUNT_PRIZE_HIGH passes here, unlike the mail actions,
            // which accept any priority at or below SUPER_USER.
            if (priority == MiraLin.Entity.Account.AccountPriority.ACCOUNT_PRIZE_HIGH)
            {
                // Whitespace-only values are rejected because of Trim, and the validity must be at
                // least one day. For example, ValidityDay 0 or WebDomain "  " leaves the status at
                // 500.
                if (webDomain != null && webDomain.Trim().Length > 0 &&
                    webRoot != null && webRoot.Trim().Length > 0 &&
                    email != null && email.Trim().Length > 0 &&
                    validityDay >= 1)
                {
                    // config文件
                    SslConfig config = null;
                    // 读取
                    SslConfigList list = SslConfigList.Read(SslConfig.SSL_CONFIG_FILE);
                    // Only the first entry of the list is used. If the file has entries, that
                    // entry is edited in place; otherwise a new default SslConfig is appended and
                    // filled in. Any further entries are written back unchanged.
                    if (list != null && list.Count > 0) config = list[0];
                    else list.Add(config = new SslConfig());

                    // 构造config文件参数
                    config.AutoRenew = autoRenew;
                    // All five settings are overwritten on every call, so the client must always
                    // send the complete set of values.
                    config.Email = email;
                    config.ValidityDay = validityDay;
                    config.WebDomain = webDomain;
                    config.WebRoot = webRoot;

                    // 重新保存
                    list.Write(SslConfig.SSL_CONFIG_FILE);

                    // 成功响应
                    ajaxResponse.StatusCode = 200;
                    // Message carries the saved config already serialized to a JSON string, so the
                    // client receives JSON nested inside the AjaxResponse JSON and must parse it a
                    // second time.
                    ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(config);
                }
            }

            // The action returns void, and this Write is its only output; the response shape
            // matches the other POST actions.
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取证书
        /// </summary>
        [HttpPost]
        public void GetSsl()
        {
            // config文件
            SslConfig config = null;

            // 权限
            MiraLin.Entity.Account.AccountPriority priority = (MiraLin.Entity.Account.AccountPriority)Session["Priority"];
            // For any priority other than ACCOUNT_PRIZE_HIGH, config stays null and the action
            // answers 500.
            if (priority == MiraLin.Entity.Account.AccountPriority.ACCOUNT_PRIZE_HIGH)
            {
                // 读取
                SslConfigList list = SslConfigList.Read(SslConfig.SSL_CONFIG_FILE);
                // When the list is null or empty, a fresh SslConfig with default values is
                // returned with status 200, so the form can still be filled in before anything is
                // saved.
                if (list != null && list.Count > 0) config = list[0];
                else config = new SslConfig();
            }

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // 500 is reached only through the permission branch, because the read branch always
            // assigns config.
            ajaxResponse.StatusCode = 500;
            if (config != null)
            {
                ajaxResponse.StatusCode = 200;
                // Uses the same nested JSON-string format as SetSsl, so one client parser handles
                // both responses.
                ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(config);
            }

            Response.Write(ajaxResponse.String2Json());
        }


        /// <summary>
        /// The mail settings belong to the Services page, whose menu item goes down to SUPER_USER.
        /// </summary>
        private bool MayConfigureServices
        {
            // Unboxes the session value, so a missing Priority throws instead of returning false.
            // The enum is compared by its underlying number, so every value at or below SUPER_USER
            // passes.
            get { return (MiraLin.Entity.Account.AccountPriority)Session["Priority"] <= MiraLin.Entity.Account.AccountPriority.SUPER_USER; }
        }

        /// <summary>
        /// 新建邮件绑定
        /// </summary>
        [HttpPost]
        public void AddMailConfig(FormCollection formCol)
        {
            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Every failure path below ends with status 500 and the localized failure text.
            ajaxResponse.StatusCode = 500;

            // 获取参数
            string data = formCol["mailConfig"];
            // The JSON is parsed before the permission check. A JSON literal null yields a null
            // param, which takes the failure branch.
            MailConfig param = JsonConvert.DeserializeObject<MailConfig>(data);

            // The permission is checked only after parsing, so the same failure message covers
            // both bad input and insufficient priority.
            if (param != null && MayConfigureServices)
            {
                // 构造list
                MailConfigList list = new MailConfigList() { param };
                // Writes a list holding only the posted entry, which replaces any existing
                // MailConfig.xml rather than adding to it. At most one mail configuration is
                // therefore ever kept.
                FileModel fileModel = new FileModel(null, "ServiceConfig");
                string mailConfigPath = Path.Combine(fileModel.CurrentDir, "MailConfig.xml");
                // 写入文件
                list.Write(mailConfigPath);

                // 添加日志
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "ST_MSG_MAIL_CFG", null, null);

                // 返回成功
                ajaxResponse.StatusCode = 200;
                // Success and failure texts are looked up by key through LangHelper, so the
                // message follows the localization resources.
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            else ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 更新邮件绑定
        /// </summary>
        [HttpPost]
        public void UpdateMailConfig(FormCollection formCol)
        {
            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Only the outer failure branch sets a message. A null first entry in the file leaves
            // status 500 with Message unset.
            ajaxResponse.StatusCode = 500;

            // 获取参数
            string data = formCol["mailConfig"];
            // Parsed the same way as in AddMailConfig; the posted object supplies only the field
            // values and is never written directly.
            MailConfig param = JsonConvert.DeserializeObject<MailConfig>(data);

            if (param != null && MayConfigureServices)
            {
                FileModel fileModel = new FileModel(null, "ServiceConfig");
                string mailConfigPath = Path.Combine(fileModel.CurrentDir, "MailConfig.xml");
                // Unlike GetMailConfig and DeleteMailConfig, this action does not check that the
                // file exists before reading it.
                MailConfigList readList = MailConfigList.Read(mailConfigPath);
                // 获取配置
                MailConfig config = readList[0];

                // Only the first stored entry is edited; the rest of the file's entries are
                // discarded when the list is rebuilt below.
                if (config != null)
                {

                    // 修改配置
                    config.Host = param.Host;
                    // Exactly six properties are copied. Any other MailConfig property keeps the
                    // value already stored in the file.
                    config.FromAddress = param.FromAddress;
                    config.DeliveryMethod = param.DeliveryMethod;
                    config.UserName = param.UserName;
                    config.PassWord = param.PassWord;
                    // Assigned unconditionally, so an empty or zero value in the posted JSON
                    // overwrites the stored one.
                    config.Port = param.Port;

                    // 构造list
                    MailConfigList list = new MailConfigList() { config };

                    // 写入文件
                    list.Write(mailConfigPath);

                    // 添加日志
                    OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "ST_MSG_MAIL_CFG_CHG", null, null);

                    // 返回成功
                    ajaxResponse.StatusCode = 200;
                    // The log entry is added only after Write returns, so an exception while
                    // writing leaves no record of the change.
                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
                }
            }
            else ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            // Every branch ends here, so the client always gets a JSON body unless an earlier step
            // threw.
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 删除邮件绑定
        /// </summary>
        [HttpPost]
        public void DeleteMailConfig(FormCollection formCol)
        {
            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Status 500 with no message covers both an absent file and insufficient priority.
            ajaxResponse.StatusCode = 500;

            FileModel fileModel = new FileModel(null, "ServiceConfig");
            // Built the same way in all four mail actions; a change to the file location has to be
            // made in each of them.
            string mailConfigPath = Path.Combine(fileModel.CurrentDir, "MailConfig.xml");

            // 判断文件是否存在
            if (MayConfigureServices && System.IO.File.Exists(mailConfigPath))
            {
                // 删除文件
                System.IO.File.Delete(mailConfigPath);

                // 添加日志
                OperateRecorder.AddLog((string)Session["UserId"], (string)Session["User"], "ST_MSG_MAIL_CFG_DEL", null, null);

                // 返回成功
                ajaxResponse.StatusCode = 200;
                // The log key differs per operation (add, change, delete), so the operation log
                // records which one ran.
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取邮件绑定
        /// </summary>
        [HttpPost]
        public void GetMailConfig()
        {
            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Stays 500 when the file is absent, the priority is too low, or the first entry is
            // null.
            ajaxResponse.StatusCode = 500;

            FileModel fileModel = new FileModel(null, "ServiceConfig");
            string mailConfigPath = Path.Combine(fileModel.CurrentDir, "MailConfig.xml");

            // Reading requires the same priority as writing, so lower-priority users cannot view
            // the stored settings, password included.
            if (MayConfigureServices && System.IO.File.Exists(mailConfigPath))
            {
                MailConfigList readList = MailConfigList.Read(mailConfigPath);
                // 获取配置
                MailConfig config = readList[0];

                // Only the first entry is returned, matching the single-entry files that
                // AddMailConfig and UpdateMailConfig write.
                if (null != config)
                {
                    // 返回成功
                    ajaxResponse.StatusCode = 200;
                    // Uses the same nested JSON-string message format as the SSL actions.
                    ajaxResponse.Message = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(config);
                }
            }
            
            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 设置fdps账户
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void SetFdpsAccout(FormCollection formCol)
        {
            // 获取参数
            string userId = (string)Session["UserId"];
            // Acts only on the current session user's own record; this action has no priority
            // check.
            string fdpsUserName = formCol["FdpsUserName"];
            string fdpsPassWord = formCol["FdpsPassWord"];
            string fdpsServerAddress = formCol["FdpsServerAddress"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Each failure branch below sets its own localized message, so the client can tell a
            // bad address from a failed connection.
            ajaxResponse.StatusCode = 500;

            // Only checks the address format with RelativeOrAbsolute; reachability and credentials
            // are tested by FdpsCheck below. A null address fails this check.
            if (Uri.IsWellFormedUriString(fdpsServerAddress, UriKind.RelativeOrAbsolute))
            {
                FdpsClient fdpsClient = new FdpsClient(fdpsUserName, fdpsPassWord, fdpsServerAddress);
                // The credentials are verified against the live server before anything is stored,
                // so a failed check leaves the existing record untouched.
                if (fdpsClient.FdpsCheck())
                {
                    // 获取旧的自定义信息
                    MiraLin.Entity.Account.CustomEntity oldCustom = _customProxy.GetCustom(userId);
                    // Each user has at most one custom record, created here on the first
                    // successful save with the current time as CreateTime.
                    if (null == oldCustom)
                    {
                        // 构造信息
                        MiraLin.Entity.Account.CustomEntity custom = new MiraLin.Entity.Account.CustomEntity();
                        custom.OwnerId = userId;
                        custom.CreateTime = TimeUtil.CurrentTime;
                        custom.FdpsUserName = fdpsUserName;
                        custom.FdpsPassWord = fdpsPassWord;
                        // The address is stored as typed, and GetFdpsClient later rebuilds the
                        // client from these three stored fields.
                        custom.FdpsServerAddress = fdpsServerAddress;

                        // 写入DB
                        _customProxy.AddCustom(custom);
                    }
                    else
                    {
                        // On later saves only the three FDPS fields change; CreateTime and any
                        // other stored fields are kept.
                        oldCustom.FdpsUserName = fdpsUserName;
                        oldCustom.FdpsPassWord = fdpsPassWord;
                        oldCustom.FdpsServerAddress = fdpsServerAddress;

                        // 更新DB
                        _customProxy.UpdateCustom(oldCustom);
                    }

                    // 响应设置成功
                    ajaxResponse.StatusCode = 200;
                    // Saving succeeded, and the FDPS actions below can now obtain a client from
                    // the stored credentials.
                    ajaxResponse.Message = LangHelper.GetLangByKey(null, "OR_TIP_SETTING_DONE", "");
                }
                else ajaxResponse.Message = LangHelper.GetLangByKey(null, "OR_TIP_SETTING_FAIL_FDPS", "");
            }
            else ajaxResponse.Message = LangHelper.GetLangByKey(null, "OR_TIP_BAD_FMT_URI", "");

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 检测fdps连通性
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void FdpsCheck(FormCollection formCol)
        {
            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // No message is set here, so the client learns only 200 or 500 from this action.
            ajaxResponse.StatusCode = 500;

            // 获取Fdps客户端
            FdpsClient fdpsClient = GetFdpsClient();
            // GetFdpsClient has already run FdpsCheck once, so this calls the server a second
            // time; a null client means no saved address or a failed first check.
            if (fdpsClient != null && fdpsClient.FdpsCheck())
                ajaxResponse.StatusCode = 200;

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 注册fdps设备
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void FdpsRegisterDevice(FormCollection formCol)
        {
            // 获取参数
            string mac = formCol["mac"];
            // A missing mac or groupName leaves the status at 500 without contacting the server.
            string groupName = formCol["groupName"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && mac != null && groupName != null)
            {
                // The registerDevice arguments go in the order mac then groupName; the list-based
                // registerDevices call below takes groupName first.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.registerDevice", new List<object>() { mac, groupName });
                if (response != null)
                {
                    // Value decides the status, but the server's Message is passed on in both
                    // cases, so a refusal comes back as 500 carrying the server's text.
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 注册fdps设备
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void FdpsRegisterDeviceList(FormCollection formCol)
        {
            // 获取参数
            string macs = formCol["macs[]"];
            string groupName = formCol["groupName"];
            // When the client posts the same field several times, the form collection joins the
            // values with commas, so macs[]=A and macs[]=B arrive as "A,B" and split into two
            // entries. An empty field splits into one empty string, which passes the length check.
            string[] macArray = macs?.Split(',');

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && macArray != null && macArray.Length > 0 && groupName != null)
            {
                // Arguments are groupName followed by the whole MAC array as a single element.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.registerDevices", new List<object>() { groupName, macArray });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    // When the call returns null, the status stays 500 and no message is set.
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 注销fdps设备
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void FdpsDeRegisterDevice(FormCollection formCol)
        {
            // 获取参数
            string mac = formCol["mac"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // The same pattern as the single-device actions: 500 until the server reports Value
            // true.
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && mac != null)
            {
                // Takes only the MAC; deregistration needs no group name.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.deRegisterDevice", new List<object>() { mac });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 注销fdps设备
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void FdpsDeRegisterDeviceList(FormCollection formCol)
        {
            // 获取参数
            string macs = formCol["macs[]"];
            // Splits on commas as in FdpsRegisterDeviceList, so an empty field still yields a
            // one-element array.
            string[] macArray = macs?.Split(',');

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && macArray != null && macArray.Length > 0)
            {
                // The array is sent as the single RPC argument.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.deRegisterDevices", new List<object>() { macArray });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取fdps分组内设备列表
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void GetFdpsGroupDeviceList(FormCollection formCol)
        {
            // 获取参数
            string groupName = formCol["groupName"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // A missing groupName leaves the status at 500 without calling the server.
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && groupName != null)
            {
                // The group name is passed as the listDevicesByServer argument, and the server's
                // listing comes back as the Message.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.listDevicesByServer", new List<object>() { groupName });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取fdps设备列表  
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void GetFdpsDeviceList(FormCollection formCol)
        {
            // 获取参数
            int limit = Convert.ToInt32(formCol["limit"]);

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Any device listing returned by the server arrives in Message, not in a separate
            // field.
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null)
            {
                // Convert.ToInt32 turns a missing limit into 0 and throws on non-numeric text. No
                // range check is done here, unlike GetFdpsGroupList, which rejects negative
                // values.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.listDevices", new List<object>() { limit });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 检查fdps设备
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void CheckFdpsDevice(FormCollection formCol)
        {
            // 获取参数
            string mac = formCol["mac"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Status 200 means the server's checkDevice call reported Value true for this MAC.
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && mac != null)
            {
                // Sends the MAC alone, as the single-device deregistration does.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.checkDevice", new List<object>() { mac });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }


        /// <summary>
        /// 修改fdps设备
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void EditFdpsDevice(FormCollection formCol)
        {
            // 获取参数
            string mac = formCol["mac"];
            string groupName = formCol["groupName"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Both mac and groupName are required; either one missing returns 500 without a server
            // call.
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && mac != null && groupName != null)
            {
                // Arguments are in the same mac-then-groupName order as registerDevice.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.editDevice", new List<object>() { mac, groupName });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取fdps多个群组信息
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void GetFdpsGroupList(FormCollection formCol)
        {
            // 获取参数
            int limit = Convert.ToInt32(formCol["limit"]);

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // A negative limit fails the check below and returns 500 without a server call.
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && limit >= 0)
            {
                // The limit is sent as the single argument; a missing field has already become 0
                // through Convert.ToInt32.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.listServers", new List<object>() { limit });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 删除fdps群组
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void DeleteFdpsGroup(FormCollection formCol)
        {
            // 获取参数
            string groupName = formCol["groupName"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            // Only a non-null group name is required; an empty string is still sent to the server.
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && groupName != null)
            {
                // The RPC method deleteServer is called with the group name as its only argument.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.deleteServer", new List<object>() { groupName });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 获取fdps群组信息
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void GetFdpsGroup(FormCollection formCol)
        {
            // 获取参数
            string groupName = formCol["groupName"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 500;

            FdpsClient fdpsClient = GetFdpsClient();
            if (fdpsClient != null && groupName != null)
            {
                // The getServer result is passed on as the Message text.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.getServer", new List<object>() { groupName });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 新增fdps群组
        /// </summary>
        /// <param name="formCol">参数</param>
        [HttpPost]
        public void AddFdpsGroup(FormCollection formCol)
        {
            // 获取参数
            string groupName = formCol["groupName"];
            // url is not validated and may be null; it is sent as the second argument either way.
            string url = formCol["url"];

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 500;

            // 获取Fdps客户端
            FdpsClient fdpsClient = GetFdpsClient();
            if (null == fdpsClient)
            {
                // This action and AddFdpsMaterialGroup are the only FDPS actions that return a
                // message when no client is available.
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "OR_TIP_SETTING_FAIL_FDPS", "");
            }
            else if (groupName != null)
            {
                // A null groupName skips this branch and leaves status 500 with no message.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.addServer", new List<object>() { groupName, url });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            Response.Write(ajaxResponse.String2Json());
        }

        /// <summary>
        /// 新建fdps主机组
        /// </summary>
        [HttpPost]
        public void AddFdpsMaterialGroup(FormCollection formCol)
        {
            // 获取参数
            string materialArray = formCol["material[]"];
            // The material[] field is split on commas into the array sent below; an empty field
            // yields one empty element.
            string[] macArray = materialArray?.Split(',');

            // 响应对象
            AjaxResponse ajaxResponse = new AjaxResponse();
            ajaxResponse.StatusCode = 500;

            // 获取Fdps客户端
            FdpsClient fdpsClient = GetFdpsClient();
            if (null == fdpsClient)
            {
                // Returns the same text SetFdpsAccout uses for a failed connection check.
                ajaxResponse.Message = LangHelper.GetLangByKey(null, "OR_TIP_SETTING_FAIL_FDPS", "");
            }
            else if (macArray != null && macArray.Length > 0)
            {
                // The split array is the only argument to addMaterialServer.
                FdpsResponse response = fdpsClient.InvokeRpcMethod("redirect.addMaterialServer", new List<object>() { macArray });
                if (response != null)
                {
                    if (response.Value) ajaxResponse.StatusCode = 200;
                    ajaxResponse.Message = response.Message;
                }
            }

            // Same final write as every other action, so a thrown exception is the only way to end
            // without a JSON body.
            Response.Write(ajaxResponse.String2Json());
        }

        #endregion

        #region 内部方法

        /// <summary>
        /// 获取fdps客户端
        /// </summary>
        /// <returns>成功返回客户端，否则返回空</returns>
        private FdpsClient GetFdpsClient()
        {
            // 获取账户Id
            string userId = (string)Session["UserId"];

            // Fdps客户端
            FdpsClient fdpsClient = null;

            // 获取自定义信息
            MiraLin.Entity.Account.CustomEntity custom = _customProxy.GetCustom(userId);
            // A record without a server address yields no client. Username and password are passed
            // on even when null.
            if (custom != null && custom.FdpsServerAddress != null)
            {
                // A new client is built on every call from the stored credentials; nothing is
                // cached between requests.
                fdpsClient = new FdpsClient(custom.FdpsUserName, custom.FdpsPassWord, custom.FdpsServerAddress);
                // Each FDPS action pays for this live check before its own RPC call.
                if (fdpsClient.FdpsCheck())
                    return fdpsClient;
            }

            // null covers a missing record, a missing address, and a failed check, so callers
            // cannot tell these cases apart.
            return null;
        }

        #endregion
    }
}
