/*
 * Sends device-management commands for FDMP devices through CmdController over a named pipe chosen
 * from Session["PUser"], and deletes stored FDMP records through FdmpProxy. Each command action
 * builds a list holding one Cmd that names FdmpHelper, a method and positional parameters. It
 * counts as successful only when CmdSend returns true and the reply text is exactly "True".
 * Replies are AjaxResponse JSON tagged with the Cpe controller and the Devices action.
 */
using BelsaRix.Filters;
using BelsaRix.Ipc.Cmd;
using BelsaRix.Modules.I18n;
using BelsaRix.MountManagement.RenviraClient;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace BelsaRix.Controllers
{
    [Initialize, Url, Login]
    public class FdmpController : Controller
    {
        private MiraLin.Entity.Fdmp.FdmpProxy _fdmpProxy = null;

        public FdmpController()
        {
            _fdmpProxy = new MiraLin.Entity.Fdmp.FdmpProxy();
        }

        [HttpPost]
        public void DeleteFdmps()
        {
            // A missing fdmpIds[] gives the 400 branch. Split always returns at least one element,
            // so an empty value sends one empty ID.
            string[] ids = Request["fdmpIds[]"]?.Split(',');

            Models.AjaxResponse res = new Models.AjaxResponse();
            res.Controller = "Cpe";
            res.Action = "Devices";
            if (ids != null && ids.Length > 0)
            {
                _fdmpProxy.DeleteFdmps(ids.ToList());

                res.StatusCode = 200;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");

                // The operation record stores the number of IDs sent.
                Modules.Log.OperateRecorder.AddLog(Session["UserId"] as string, Session["User"] as string, "LG_MSG_FP_DEL", ids.Length + "");
            }
            else
            {
                res.StatusCode = 400;
                res.Message = LangHelper.GetLangByKey(null, "FP_MSG_EMPTY_FP", "");
            }

            Response.Write(res.String2Json());
        }

        [HttpPost]
        public void FdmpDiscovery()
        {
            List<Cmd> cmdList = new List<Cmd>();
            Cmd cmd = new Cmd();
            cmd.ClassName = "FdmpHelper";
            cmd.MethodName = "SendDiscovery";

            cmdList.Add(cmd);
            CmdController cmdController = new CmdController();
            // The pipe name is derived from Session["PUser"], while the operation records use
            // Session["UserId"] and Session["User"].
            bool result = cmdController.CmdSend(RenviraClientUtil.GetPipeName(Session["PUser"] as string), cmdList);

            Models.AjaxResponse res = new Models.AjaxResponse();
            res.Controller = "Cpe";
            res.Action = "Devices";

            // ResponseData is compared as a string, so any reply other than exactly "True",
            // including "true", counts as failure.
            if (result && cmdController.ResponseData == "True")
            {
                res.StatusCode = 200;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            else
            {
                res.StatusCode = 500;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }

            Response.Write(res.String2Json());
        }

        [HttpPost]
        public void FdmpSetIp(FormCollection formCol)
        {
            List<Cmd> cmdList = new List<Cmd>();
            Cmd cmd = new Cmd();
            List<object> param = new List<object>();
            // The parameters are positional, in the order mac, ip, netmask, gateway, dns, and that
            // order is what the SetIp command receives.
            param.Add(formCol["mac"]);
            param.Add(formCol["ip"]);
            param.Add(formCol["netmask"]);
            param.Add(formCol["gateway"]);
            param.Add(formCol["dns"]);
            cmd.ClassName = "FdmpHelper";
            cmd.MethodName = "SetIp";
            cmd.Params = param;

            cmdList.Add(cmd);
            CmdController cmdController = new CmdController();
            bool result = cmdController.CmdSend(RenviraClientUtil.GetPipeName(Session["PUser"] as string), cmdList);

            Models.AjaxResponse res = new Models.AjaxResponse();
            res.Controller = "Cpe";
            res.Action = "Devices";

            if (result && cmdController.ResponseData == "True")
            {
                res.StatusCode = 200;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");

                // The log detail is "ip,mac", the reverse of the parameter order.
                string msg = formCol["ip"] + "," + formCol["mac"];
                Modules.Log.OperateRecorder.AddLog(Session["UserId"] as string, Session["User"] as string, "LG_MSG_FP_SET_IP", msg);
            }
            else
            {
                res.StatusCode = 500;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }

            Response.Write(res.String2Json());
        }

        [HttpPost]
        public void FdmpLocate(FormCollection formCol)
        {
            // A missing or non-numeric type throws, before any device is contacted.
            string[] macs = formCol["macs[]"]?.Split(',');
            int type = int.Parse(formCol["type"]);

            Models.AjaxResponse res = new Models.AjaxResponse();
            res.Controller = "Cpe";
            res.Action = "Devices";

            // A missing macs[] gives 500, while an empty value still yields one empty MAC, which
            // is sent like any other.
            if (macs != null && macs.Length > 0)
            {
                // Each MAC gets its own command and pipe round trip. The per-MAC result is not
                // checked, so the reply is 200 once the loop ends.
                foreach (var mac in macs)
                {
                    FdmpLocate(mac, type);
                }

                res.StatusCode = 200;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            }
            else
            {
                res.StatusCode = 500;
                res.Message = LangHelper.GetLangByKey(null, "DV_MSG_FAIL_OP", "");
            }

            Response.Write(res.String2Json());
        }

        /// <summary>
        /// Sends a LocateDev command with the MAC and the numeric type as parameters, and returns
        /// true only for a "True" reply.
        /// </summary>
        private bool FdmpLocate(string mac, int type)
        {
            List<Cmd> cmdList = new List<Cmd>();
            Cmd cmd = new Cmd();
            List<object> param = new List<object>();
            param.Add(mac);
            param.Add(type);
            cmd.ClassName = "FdmpHelper";
            cmd.MethodName = "LocateDev";
            cmd.Params = param;
            cmdList.Add(cmd);

            CmdController cmdController = new CmdController();
            bool result = cmdController.CmdSend(RenviraClientUtil.GetPipeName(Session["PUser"] as string), cmdList);

            if (result && cmdController.ResponseData == "True")
            {
                return true;
            }

            return false;
        }
    }
}
