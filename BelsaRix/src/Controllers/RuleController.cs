/*
 * Serves the rule page and its JSON endpoints: paging or searching rules, reading a rule's log,
 * deleting rules, and adding or editing a rule. Each request builds a RuleProxy or RuleLogProxy
 * with Session["UserId"], and each POST writes an AjaxResponse or TableData through String2Json to
 * Response. SetRule and UpdateRule share the same validation order, which is empty condition,
 * RuleAction.ConditionCheck, empty rule type, then empty start or end time. They also fill a
 * RuleEntity the same way, including GMT copies of the times computed with the posted TimeOffset.
 * Changes are logged with OperateRecorder.AddLog.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using MiraLin.Entity.Log;
using MiraLin.Entity.Rule;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Rule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Filters;
using System.Web.Security;
using System.Web.Script.Serialization;
using BelsaRix.Modules.Log;
using BelsaRix.Utils;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    [Login]
    public class RuleController : Controller
    {
        public ActionResult Rule()
        {
            return View();
        }
        
        [HttpPost]
        public void GetRuleLog(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Rule";
            response.Action = "Rule";
            // StatusCode starts at 400, and only a found log sets it to 200. A blank ruleId or a
            // missing log returns 400 with no Message.
            response.StatusCode = 400;

            string ruleId = formCol["ruleId"];
            if (ruleId != null && ruleId.Trim().Length > 0)
            {
                RuleLogProxy ruleLogProxy = new RuleLogProxy((String)Session["UserId"]);
                RuleLogEntity ruleLogEntity = ruleLogProxy.GetRuleLogByRuleId(ruleId);
                if (ruleLogEntity != null)
                {
                    response.StatusCode = 200;
                    response.Message = new JavaScriptSerializer().Serialize(ruleLogEntity);
                }
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void DeleteRules()
        {
            // A missing field gives null and a 400. An empty value splits into one empty string,
            // so the delete still runs with that single id.
            string ruleIds = Request["ruleIds[]"]; //ids ="ID1,ID2,ID3,..."
            string[] ruleIdArray =  ruleIds?.Split(','); // {"ID1","ID2","ID3",...}
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Rule";
            response.Action = "Rule";

            if (ruleIdArray != null && ruleIdArray.Length > 0)
            {
                RuleProxy ruleProxy = new RuleProxy((String)Session["UserId"]);
                // All posted ids go to DeleteRules unfiltered through a proxy built with the
                // session user id. The log detail is the number of posted ids.
                ruleProxy.DeleteRules(ruleIdArray.ToList());
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
                OperateRecorder.AddLog((String)Session["UserId"], (String)Session["User"], "RU_MSG_DEL", "" + ruleIdArray.Length);
            }
            else
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "RU_TIP_EMPTY_RULE");
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void GetRuleByPage(FormCollection formCol)
        {
            TableData<RuleEntity> tableData = new TableData<RuleEntity>();

            // int.Parse throws on a missing or non-numeric start. start 300 gives page 3, and
            // start 99 gives page 0.
            int start = int.Parse(formCol["start"]);
            int page = start / 100; // page number, default 100 rows per page.

            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];

            long totalCnt = 0;
            List<RuleEntity> dataList = null;
            RuleProxy ruleProxy = new RuleProxy((String)Session["UserId"]);

            // A blank search lists the rules the proxy returns for the user; otherwise SearchRules
            // filters by the text. Both report the total through totalCnt.
            if (search == null || search.Trim().Length == 0)
                dataList = ruleProxy.GetRules(page, order, orderType, out totalCnt);
            else
                dataList = ruleProxy.SearchRules(page, search, order, orderType, out totalCnt);

            // With no rows the default TableData is written, which the table shows as empty.
            if (dataList != null && dataList.Count > 0)
            {
                tableData.recordsFiltered = tableData.recordsTotal = totalCnt;
                tableData.data = dataList;
            }

            Response.Write(tableData.String2Json());
        }

        [HttpPost]
        public void SetRule(FormCollection formCol)
        {
            string ruleType = formCol["RuleType"];
            // RuleTypeStr is used only as the log detail; RuleType is what gets stored.
            string ruleTypeStr = formCol["RuleTypeStr"];
            string execMode = formCol["ExecMode"];
            string startTime = formCol["StartTime"];
            string endTime = formCol["EndTime"];
            string condition = formCol["Condition"];
            // Convert.ToInt32 gives 0 for a missing TimeOffset and throws for non-numeric text.
            int timeOffset = Convert.ToInt32(formCol["TimeOffset"]);

            string userId = (String)Session["UserId"];

            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 400;
            response.Controller = "Rule";
            response.Action = "Rule";
            // The first failing check sets its message while StatusCode stays 400.
            if (condition == null || condition.Trim().Length == 0)
            {
                response.Message = LangHelper.GetLangByKey(null, "RU_TIP_EMPTY_COND");
            }
            else if (!RuleAction.ConditionCheck(condition))
            {
                response.Message = LangHelper.GetLangByKey(null, "RU_TIP_COND_ERR");
            }
            else if (ruleType == null || ruleType.Trim().Length == 0)
            {
                response.Message = LangHelper.GetLangByKey(null, "RU_TIP_EMPTY_TYPE");
            }
            else if (startTime == null || startTime.Trim().Length == 0 || endTime == null || endTime.Trim().Length == 0)
            {
                response.Message = LangHelper.GetLangByKey(null, "RU_TIP_EMPTY_TIME");
            }
            else
            {
                RuleEntity ruleEntity = new RuleEntity();
                ruleEntity.RuleType = ruleType;
                // ExecMode is not checked above, and Enum.Parse throws if it is null or not an
                // ExecuteMode name.
                ruleEntity.ExecMode = (ExecuteMode)Enum.Parse(typeof(ExecuteMode), execMode);
                ruleEntity.StartTime = startTime;
                // A time of "0" is kept as "0" in both fields. Any other value is read by
                // DateTime.Parse, which throws on unreadable text, and then converted by
                // TimeUtil.TimeZoneFormat with timeOffset.
                ruleEntity.StartTimeGMT = startTime == "0" ? "0" : TimeUtil.TimeZoneFormat(DateTime.Parse(startTime), timeOffset);
                ruleEntity.EndTime = endTime;
                ruleEntity.EndTimeGMT = endTime == "0" ? "0" : TimeUtil.TimeZoneFormat(DateTime.Parse(endTime), timeOffset);
                ruleEntity.Condition = condition;
                ruleEntity.OwnerId = userId;
                // A new rule starts unfinished and owned by the session user.
                ruleEntity.Finished = false;

                RuleProxy ruleProxy = new RuleProxy(userId);
                // The stored entity is echoed back as JSON in Message.
                ruleProxy.AddRuleList(new List<RuleEntity>() { ruleEntity });

                response.Message = new JavaScriptSerializer().Serialize(ruleEntity);
                response.StatusCode = 200;
                OperateRecorder.AddLog((String)Session["UserId"], (String)Session["User"], "RU_MSG_ADD", ruleTypeStr);
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void UpdateRule(FormCollection formCol)
        {
            string id = formCol["Id"];
            string ruleType = formCol["RuleType"];
            string ruleTypeStr = formCol["RuleTypeStr"];
            string execMode = formCol["ExecMode"];
            string startTime = formCol["StartTime"];
            string endTime = formCol["EndTime"];
            string condition = formCol["Condition"];
            int timeOffset = Convert.ToInt32(formCol["TimeOffset"]);

            string userId = (String)Session["UserId"];

            AjaxResponse response = new AjaxResponse();
            response.StatusCode = 400;
            response.Controller = "Rule";
            response.Action = "Rule";

            RuleProxy ruleProxy = new RuleProxy(userId);
            // The rule is loaded first. If no rule has this Id, StatusCode stays 400 and no
            // Message is set.
            RuleEntity ruleEntity = ruleProxy.GetRuleById(id);
            if (ruleEntity != null)
            {
                if (condition == null || condition.Trim().Length == 0)
                {
                    response.Message = LangHelper.GetLangByKey(null, "RU_TIP_EMPTY_COND");
                }
                else if (!RuleAction.ConditionCheck(condition))
                {
                    response.Message = LangHelper.GetLangByKey(null, "RU_TIP_COND_ERR");
                }
                else if (ruleType == null || ruleType.Trim().Length == 0)
                {
                    response.Message = LangHelper.GetLangByKey(null, "RU_TIP_EMPTY_TYPE");
                }
                else if (startTime == null || startTime.Trim().Length == 0 || endTime == null || endTime.Trim().Length == 0)
                {
                    response.Message = LangHelper.GetLangByKey(null, "RU_TIP_EMPTY_TIME");
                }
                else
                {
                    // Each editable field is overwritten, OwnerId is set to the current user and
                    // Finished is reset to false, so an edited rule is marked unfinished again.
                    ruleEntity.RuleType = ruleType;
                    ruleEntity.ExecMode = (ExecuteMode)Enum.Parse(typeof(ExecuteMode), execMode);
                    ruleEntity.StartTime = startTime;
                    ruleEntity.StartTimeGMT = startTime == "0" ? "0" : TimeUtil.TimeZoneFormat(DateTime.Parse(startTime), timeOffset);
                    ruleEntity.EndTime = endTime;
                    ruleEntity.EndTimeGMT = endTime == "0" ? "0" : TimeUtil.TimeZoneFormat(DateTime.Parse(endTime), timeOffset);
                    ruleEntity.Condition = condition;
                    ruleEntity.OwnerId = userId;
                    ruleEntity.Finished = false;

                    // Update writes the loaded entity back with its Id unchanged.
                    ruleProxy.Update(ruleEntity);

                    response.Message = new JavaScriptSerializer().Serialize(ruleEntity);
                    response.StatusCode = 200;
                    OperateRecorder.AddLog((String)Session["UserId"], (String)Session["User"], "RU_MSG_CHG", ruleTypeStr);
                }
            }

            Response.Write(response.String2Json());
        }
    }
}
