/*
 * Serves a page listing the user's pending card tasks and the JSON endpoints behind it: paging or
 * searching those tasks, retrying one and deleting several, plus reading, removing and adding
 * fault-code translations for task or TR069 errors. Task endpoints create a CardPendingTaskProxy
 * per request and act only on tasks whose OwnerId equals Session["UserId"]. Translation endpoints
 * pick an AError subclass from the posted type, and any type other than "Task" falls to
 * Tr069Error. Each POST action writes an AjaxResponse or TableData, serialized by String2Json,
 * straight to Response instead of returning an ActionResult. Changes to tasks are recorded through
 * OperateRecorder.AddLog.
 */
using BelsaRix.AcsServer;
using BelsaRix.Filters;
using BelsaRix.Maintain.VersionManagement;
using BelsaRix.Modules.CardManagement;
using BelsaRix.Modules.ErrorAnalysis;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Log;
using BelsaRix.Models;
using MiraLin.Entity.Card;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;

namespace BelsaRix.Controllers
{
    [Initialize]
    [Url]
    [Login]
    public class FaultController : Controller
    {
        public ActionResult Fault()
        {
            return View();
        }

        [HttpPost]
        public void GetFaultByPage(FormCollection formCol)
        {
            TableData<CardPendingTaskEntity> tableData = new TableData<CardPendingTaskEntity>();

            // start is the row offset sent by the table, and integer division turns it into a
            // zero-based page of 100 rows: start 0 gives page 0 and start 250 gives page 2.
            // int.Parse throws if start is missing or not a number.
            int start = int.Parse(formCol["start"]);
            int page = start / 100;

            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];

            // Both the list and the search are scoped to the logged-in user's tasks through this
            // id.
            string userId = (string)Session["UserId"];

            long totalCnt = 0;
            List<CardPendingTaskEntity> dataList = null;
            CardPendingTaskProxy cardPendingTaskProxy = new CardPendingTaskProxy();

            // A null, empty or all-space search lists the user's tasks; any other text goes to
            // SearchPendingTasks. Both report the total match count through totalCnt.
            if (search == null || search.Trim().Length == 0)
                dataList = cardPendingTaskProxy.GetPendingTasks(userId, page, order, orderType, out totalCnt);
            else
                dataList = cardPendingTaskProxy.SearchPendingTasks(userId, page, search, order, orderType, out totalCnt);

            // When nothing is found, the TableData keeps its default counts and data, so the table
            // shows an empty result.
            if (dataList != null && dataList.Count > 0)
            {
                // Translate rewrites the entities in place before serialization. recordsFiltered
                // is set equal to recordsTotal because totalCnt already reflects the search.
                Translate(dataList);
                tableData.recordsFiltered = tableData.recordsTotal = totalCnt;
                tableData.data = dataList;
            }

            Response.Write(tableData.String2Json());
        }

        [HttpPost]
        public void Retry(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Fault";
            response.Action = "Fault";

            // A missing or blank id is rejected with 400 before any lookup.
            string id = formCol["id"];
            if (id == null || id.Trim().Length == 0)
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "LG_MSG_EMPTY_LG");
            }
            else
            {
                CardPendingTaskProxy cardPendingTaskProxy = new CardPendingTaskProxy();
                CardPendingTaskEntity cardPendingTaskEntity = cardPendingTaskProxy.GetCardPendingTaskById(id.Trim());
                // A task that does not exist or belongs to another user is skipped, and the
                // response below is still 200 with the done message.
                if (cardPendingTaskEntity != null && cardPendingTaskEntity.OwnerId == (String)Session["UserId"])
                {
                    // Card work is reset and the CPE notified only when the task carries a card
                    // list. A Method other than the three cases resets nothing but still reaches
                    // NotifyCpe.
                    if (cardPendingTaskEntity.CardIdList != null)
                    {
                        switch (cardPendingTaskEntity.Method)
                        {
                            case "UpdateCardToEgs":
                                CardPendingTaskHandler.ResetUpdateCard(cardPendingTaskEntity);
                                break;
                            case "RemoveCardFromEgs":
                                CardPendingTaskHandler.ResetRemoveCard(cardPendingTaskEntity);
                                break;
                            case "AssignCardsToEgses":
                                CardPendingTaskHandler.ResetAssignCard(cardPendingTaskEntity);
                                break;
                        }
                        AcsUtil.NotifyCpe(cardPendingTaskEntity.Mac, (String)Session["PUser"]);
                    }
                    // The task is deleted after the reset. The log detail joins Method and Mac, so
                    // Method UpdateCardToEgs with Mac M gives "UpdateCardToEgs,M".
                    cardPendingTaskProxy.DeleteCardPendingTasks(new List<string>() { id });
                    //log
                    string mac = cardPendingTaskEntity.Method + "," + cardPendingTaskEntity.Mac;
                    OperateRecorder.AddLog((String)Session["UserId"], (String)Session["User"], "FT_MSG_RETRY", mac);
                }

                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void DeleteFaults()
        {
            // A missing field gives a null idArray and a 400. An empty value splits into one empty
            // string, so Length is 1 and the success branch runs.
            string ids = Request["faultIds[]"]; //ids =ID1,ID2,ID3,...
            string[] idArray = ids?.Split(','); // {ID1,ID2,ID3,...}
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Fault";
            response.Action = "Fault";

            if (idArray != null && idArray.Length > 0)
            {
                CardPendingTaskProxy cardPendingTaskProxy = new CardPendingTaskProxy();
                // Each id is looked up and kept only if its task exists and belongs to the session
                // user, so unknown or foreign ids are dropped before DeleteCardPendingTasks. The
                // log records the count of submitted ids, not of deleted ones.
                cardPendingTaskProxy.DeleteCardPendingTasks(idArray.Where(i => { CardPendingTaskEntity t = cardPendingTaskProxy.GetCardPendingTaskById(i); return t != null && t.OwnerId == (String)Session["UserId"]; }).ToList());
                //log
                OperateRecorder.AddLog((String)Session["UserId"], (String)Session["User"], "FT_MSG_DEL", idArray.Length + "");
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "LG_MSG_EMPTY_LG");
            }

            Response.Write(response.String2Json());
        }
        
        /*******************************Error Analysis*******************************/
        [HttpPost]
        public void GetTranslates(FormCollection formCol)
        {
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Home";
            response.Action = "Setting";

            // Any type other than "Task", null included, selects Tr069Error.
            string errType = formCol["type"];
            AError errAnalysis = null;
            switch (errType)
            {
                case "Task":
                    errAnalysis = new TaskError();
                    break;
                case "TR069":
                default:
                    errAnalysis = new Tr069Error();
                    break;
            }
            ErrorRelsList errRels = null;
            if (errAnalysis != null)
                errRels = errAnalysis.ErrRelsList;
            // A non-empty list is sent as a JSON string inside Message, under Controller Home and
            // Action Setting rather than Fault.
            if (errRels != null && errRels.Count > 0)
            {
                response.StatusCode = 200;
                response.Message = new JavaScriptSerializer().Serialize(errRels);
            }
            else
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "LG_MSG_EMPTY_LG");
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void DeleteTranslates(FormCollection formCol)
        {
            // items[] holds the TranslateString values to remove, joined by commas.
            string ids = Request["items[]"]; //ids =faultCode1,faultCode2,faultCode3,...
            string[] idArray = ids?.Split(','); // {id1,id2,id3,...}
            string errType = formCol["type"];
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Home";
            response.Action = "Setting";
            if (idArray != null && idArray.Length > 0)
            {
                AError errAnalysis = null;
                switch (errType)
                {
                    case "Task":
                        errAnalysis = new TaskError();
                        break;
                    case "TR069":
                    default:
                        errAnalysis = new Tr069Error();
                        break;
                }
                ErrorRelsList errRels = null;
                if (errAnalysis != null)
                    errRels = errAnalysis.ErrRelsList;
                if (errRels != null && errRels.Count > 0)
                {
                    // For each id, only the first ErrorRel with an equal TranslateString is
                    // collected, and an id repeated in the request collects the same entry again.
                    // Removal runs after the scan, so RemoveErrorRel is not called while errRels
                    // is being enumerated.
                    List<ErrorRel> reverseList = new List<ErrorRel>();
                    foreach (string id in idArray)
                    {
                        foreach (ErrorRel errRel in errRels)
                        {
                            if (errRel.TranslateString == id)
                            {
                                reverseList.Add(errRel);
                                break;
                            }
                        }
                    }
                    if (reverseList.Count > 0)
                    {
                        foreach (ErrorRel errRel in reverseList)
                        {
                            errAnalysis.RemoveErrorRel(errRel);
                        }
                    }
                }

                // Success is reported even when no id matched or the translation list was empty.
                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "LG_MSG_EMPTY_LG");
            }

            Response.Write(response.String2Json());
        }

        [HttpPost]
        public void StoreTranslate(FormCollection formCol)
        {
            string errType = formCol["type"];
            string id = formCol["translateString"];
            // faultCode is parsed before the checks below, so a missing or non-numeric value
            // throws instead of returning 400.
            int faultCode = Int32.Parse(formCol["faultCode"]);
            string faultString = formCol["faultString"];
            AjaxResponse response = new AjaxResponse();
            response.Controller = "Home";
            response.Action = "Setting";
            if (errType != null && errType.Trim().Length > 0
                && id != null && id.Trim().Length > 0
                && faultString != null && faultString.Trim().Length > 0)
            {
                AError errAnalysis = null;
                switch (errType)
                {
                    case "Task":
                        errAnalysis = new TaskError();
                        break;
                    case "TR069":
                    default:
                        errAnalysis = new Tr069Error();
                        break;
                }
                if (errAnalysis != null)
                {
                    // The new ErrorRel pairs the code and fault string with its translation text
                    // and is handed to StoreErrorRel of the chosen error kind.
                    ErrorRel errorRel = new ErrorRel();
                    errorRel.FaultCode = faultCode;
                    errorRel.FaultString = faultString;
                    errorRel.TranslateString = id;
                    errAnalysis.StoreErrorRel(errorRel);
                }

                response.StatusCode = 200;
                response.Message = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP");
            }
            else
            {
                response.StatusCode = 400;
                response.Message = LangHelper.GetLangByKey(null, "LG_MSG_EMPTY_LG");
            }

            Response.Write(response.String2Json());
        }


        /// <summary>
        /// Replaces CardType and Method on each task with localized text for display. Method takes
        /// its text from the Action key, not from Method itself. A null or "undefined" lookup
        /// leaves the field unchanged.
        /// </summary>
        private void Translate(List<CardPendingTaskEntity> pendingTaskList)
        {
            if (pendingTaskList == null || pendingTaskList.Count == 0)
                return;

            foreach (CardPendingTaskEntity cardPendingTaskEntity in pendingTaskList)
            {
                string cardType = LangHelper.GetLangByKey(null, cardPendingTaskEntity.CardType);
                if (cardType != null && cardType != "undefined")
                    cardPendingTaskEntity.CardType = cardType;
                string method = LangHelper.GetLangByKey(null, cardPendingTaskEntity.Action);
                if (method != null && method != "undefined")
                    cardPendingTaskEntity.Method = method;
            }
        }
    }
}
