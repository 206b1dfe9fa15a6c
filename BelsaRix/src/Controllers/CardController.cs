/*
 * Serves the card administration pages and their Ajax endpoints for two kinds of cards, admin
 * cards and general cards, along with card relations that tie a card id to a card index. It also
 * serves the device tasks that push cards to, remove cards from or pull cards off a device named
 * by its MAC. Most actions read the operator name from Session["User"] and the account id from
 * Session["UserId"], and build proxies scoped to that account. They store the change, pass it to
 * the devices through a manage class, log it under a message key, and write an AjaxResponse or
 * TableData as JSON straight to Response. Device tasks are handed to the AcsProcessTaskManager
 * singleton and started only when it accepts them. Their progress is then read from
 * TaskStatusManager by task key. Listings page in steps of 100 rows, and the spreadsheet imports
 * take only .xls files, saved under CardTemp before a handler reads them.
 */
using BelsaRix.Filters;
using BelsaRix.Models;
using BelsaRix.Utils;
using MiraLin.Entity.Account;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using BelsaRix.AcsServer;
using BelsaRix.AcsServer.Task;
using BelsaRix.AcsServer.Task.Card;
using Newtonsoft.Json;
using System.IO;
using System.Web.Script.Serialization;
using BelsaRix.Middleware;
using BelsaRix.Modules.CardManagement;
using BelsaRix.Modules.FileIO;
using MongoDB.Bson;
using MiraLin.Entity;
using BelsaRix.Modules.I18n;
using MiraLin.Entity.Location;
using BelsaRix.Modules.Auth;
using BelsaRix.Modules.Log;
namespace BelsaRix.Controllers
{
    /// <summary>
    /// Only three proxies live on the controller, one set per controller instance. Each action
    /// builds its card, relation and manage objects itself, with the session account id, so every
    /// lookup there is scoped to the calling account.
    /// </summary>
    [Initialize]
    [Url]
    [Login]
    public class CardController : Controller
    {

        private DeviceProxy _deviceProxy = null;
        /// <summary>
        /// Gives the per-device card document looked up by MAC in RemoveCardsFromEgs and
        /// GetCards4Egs.
        /// </summary>
        private DOCProxy _docProxy = null;
        /// <summary>
        /// Resolves the session account and its parent account in the two paged card listings.
        /// </summary>
        private AccountProxy _accProxy = null;

        public CardController() {
            _deviceProxy = new DeviceProxy();
            _docProxy = new DOCProxy();
            _accProxy = new AccountProxy();
        }

        #region View
        /// <summary>
        /// Both view actions render their default views. The data on those pages comes from the
        /// Ajax actions below, whose responses carry Controller "Card" and Action "AdminCard" or
        /// "GenCard" accordingly.
        /// </summary>
        public ActionResult AdminCard()
        {
            return View();
        }

        public ActionResult GenCard()
        {
            return View();
        }
        #endregion

        #region Ajax
        /// <summary>
        /// Adds one admin card from the JSON in the "card" request field. A card id that already
        /// exists as either an admin card or a general card is refused with AC_MSG_CARDID_EXIST. A
        /// non-blank card index already held by an admin card is refused with AC_MSG_CARDIDX_EXIST.
        /// Both refusals give status 500.
        /// </summary>
        [HttpPost]
        public void AddAdminCard(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "AdminCard";
            //Get current operator information
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];
            
            // A literal JSON null in the field gives a null card and a bare 500 with no message.
            AdminCardEntity card = JsonConvert.DeserializeObject<AdminCardEntity>(Request["card"]);
            if (card == null)
            {
                result.StatusCode = 500;
            }
            else
            {
                //检测CARDID是否已经存在
                AdminCardProxy acProxy = new AdminCardProxy(accountId);
                AdminCardEntity ac = acProxy.GetCardByCardId(card.CardId);
                GenCardProxy gcProxy = new GenCardProxy(accountId);
                GenCardEntity gc = gcProxy.GetCardByCardId(card.CardId);
                // The relation is fetched before the checks, because it is only needed later to
                // fill a blank card index.
                CardRelProxy crProxy = new CardRelProxy(accountId);
                CardRelEntity cr = crProxy.GetCardRelByCardId(card.CardId);
                // The card id must be free in both card collections, so no id can be an admin card
                // and a general card at once.
                if (ac == null && gc == null)
                {
                    //检查CARDIDX是否已经存在
                    if (card.CardIdx == null || card.CardIdx.Trim().Length == 0 || acProxy.GetCardByCardIdx(card.CardIdx) == null)
                    {
                        //Operate

                        card.OwnerId = accountId;
                        card.CreateTime = TimeUtil.CurrentTime;
                        // A blank index is taken from the card relation when one exists. For
                        // example, card id A with no index and a relation giving index 12 is
                        // stored with index 12. The index check above ran on the request value
                        // only, before this fill.
                        if ((card.CardIdx == null || card.CardIdx.Trim().Length == 0) && cr != null) card.CardIdx = cr.CardIdx;
                        acProxy.AddCards(new List<AdminCardEntity> { card });
                        // The card is read back by its IdString after the insert, so the dispatch
                        // and the response use the stored record rather than the posted one.
                        card = acProxy.GetCardById(card.IdString);

                        AdminCardManage manage = new AdminCardManage(accountId);
                        //下发该卡到所在局域网的所有EGS中
                        manage.DispatchCard2Egses(card,me);

                        //Log
                        OperateRecorder.AddLog(accountId, me, "AC_MSG_CARD_ADD", card.CardId);
                        // Message holds the card already serialized by JavaScriptSerializer, so
                        // the client gets the card as a JSON string inside the response JSON.
                        result.StatusCode = 200;
                        result.Message = new JavaScriptSerializer().Serialize(card);
                    }
                    else
                    {
                        result.StatusCode = 500;
                        result.Message = LangHelper.GetLangByKey(null, "AC_MSG_CARDIDX_EXIST");
                    }
                }
                else
                {
                    result.StatusCode = 500;
                    result.Message = LangHelper.GetLangByKey(null, "AC_MSG_CARDID_EXIST");
                }
            }
            // The action returns void, so this write is the entire response body.
            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Overwrites the admin card whose id is in form field "id" with the posted card. When a
        /// stored card exists, its location ids, address and card index are kept, so this call
        /// can't change them. CreateTime is reset to the current time on each update.
        /// </summary>
        [HttpPost]
        public void UpdateAdminCard(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "AdminCard";
            //Get current operator information
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];
            string cardId = formCol["id"];
            AdminCardEntity card = JsonConvert.DeserializeObject<AdminCardEntity>(Request["card"]);
            if (card == null)
            {
                result.StatusCode = 500;
            }
            else
            {
                AdminCardProxy proxy = new AdminCardProxy(accountId);
                AdminCardEntity oldCard = proxy.GetCardById(cardId);
                //Operate
                card.Id = new ObjectId(cardId);
                card.OwnerId = accountId;
                // Without a stored card, the posted card is written as is, with only the id, owner
                // and time forced.
                if (oldCard != null) {
                    card.LocationIds = oldCard.LocationIds;
                    card.SetAddress(oldCard.Address);
                    card.CardIdx = oldCard.CardIdx;
                } 
                card.CreateTime = TimeUtil.CurrentTime;
                proxy.UpdateCards(new List<AdminCardEntity> { card });

                AdminCardManage manage = new AdminCardManage(accountId);
                //更新该卡到所有EGS中
                manage.UpdateCard2Egses(card,Request);

                //Log
                OperateRecorder.AddLog(accountId, me, "AC_MSG_CARD_CHG", card.CardId);
                result.StatusCode = 200;
                result.Message = new JavaScriptSerializer().Serialize(card);
            }
            Response.Write(result.String2Json());
        }

        [HttpPost]
        public void DeleteAdminCard(FormCollection formCol)
        {
            // A form array posted as "ids[]" reads back from Request as its values joined by
            // commas, so splitting gives the ids. A missing field yields null through ?. and leads
            // to a 400.
            string[] ids = Request["ids[]"]?.Split(',');
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "AdminCard";
            if (ids != null && ids.Length > 0)
            {
                //Get current operator information
                string me = (string)Session["User"];
                string accountId = (string)Session["UserId"];

                // The cards are removed from their devices first, while their records still exist.
                // The single-card log also reads the card before DeleteCards runs.
                AdminCardManage manage = new AdminCardManage(accountId);
                //将卡从所属EGS中剔除
                manage.RemoveCardsFromEgs(me,ids.ToList());

                //Operate
                AdminCardProxy proxy = new AdminCardProxy(accountId);
                if (ids.Length == 1)
                {
                    AdminCardEntity card = proxy.GetCardById(ids[0]);
                    if (card != null) OperateRecorder.AddLog(accountId, me, "AC_MSG_CARD_DEL", card.CardId);
                }
                else
                {
                    // With several ids only their count goes into the log, for example "3" for
                    // three ids.
                    OperateRecorder.AddLog(accountId, me, "AC_MSG_CARD_DEL_MUL", ids.Length + "");
                }
                proxy.DeleteCards(ids.ToList());
                result.StatusCode = 200;
            }
            else
            {
                result.StatusCode = 400;
            }
            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Returns one window of up to 100 admin cards from the address in "addrId". The window is
        /// cut in memory from the full list, so the search and order fields play no part here.
        /// </summary>
        [HttpPost]
        public void GetAdminCardByAddressId(FormCollection formCol)
        {
            TableData<AdminCardEntity> data = new TableData<AdminCardEntity>();
            // int.Parse throws if "start" is missing or not a number.
            int start = int.Parse(formCol["start"]);
            int length = 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string addrId = formCol["addrId"];


            string me = (string)Session["UserId"];
            AdminCardManage manage = new AdminCardManage(me);
            List<AdminCardEntity> list = manage.GetAdminCardsInAddress(addrId);
            List<AdminCardEntity> result = null;
            if (list != null && list.Count > 0)
            {
                // The window is cut short at the end of the list. With 250 cards and start 200,
                // 200 + 100 exceeds 250, so length becomes 50 and rows 200 to 249 are returned.
                if (list.Count < start + length) length = list.Count - start;
                result = list.GetRange(start, length);
            }

            if (result != null && result.Count > 0)
            {
                // Both totals are the full list size, not the window size, so the table can page
                // through all of it.
                data.recordsFiltered = data.recordsTotal = list.Count;
                data.data = result;
            }

            // With no cards, the TableData is written with its default totals and data.
            Response.Write(data.String2Json());

        }

        /// <summary>
        /// Returns one page of admin cards as TableData. The page number is start divided by 100,
        /// so start 200 asks for page 2 and start 150 also gives page 1.
        /// </summary>
        [HttpPost]
        public void GetAdminCardByPage(FormCollection formCol)
        {
            TableData<AdminCardEntity> data = new TableData<AdminCardEntity>();
            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];

            string me = (string)Session["UserId"];


            // The session keeps TrueUserId apart from UserId. The limit-agent test and the agent
            // queries use TrueUserId, while the proxies are built with UserId.
            string trueId = (string)Session["TrueUserId"];
            string parentId = null;
            AccountEntity entity = _accProxy.GetAccountById(me);
            if (entity != null && entity.ParentId != null)
            {
                AccountEntity agent = _accProxy.GetAccountById(entity.ParentId);
                if (agent != null) parentId = agent.IdString;
            }
            List<AdminCardEntity> list = null;
            long count = 0;
            AccountHandler handler = new AccountHandler();
            // In the limit-agent branch, the count comes back through the same out call that
            // returns the page. In the other branch it is a separate CountCards call, given the
            // raw search even when that is null or blank.
            if (handler.UserIsLimitAgent(trueId))
            {
                AgentAdminCardController proxy = new AgentAdminCardController(me);     //agent 控制的管理员卡列表
                if (search == null || search.Trim().Length == 0) list = proxy.GetAdminCards(trueId, page, order, orderType, out count);
                else list = proxy.SearchAdminCards(trueId, page, search, order, orderType, out count);
            }
            else
            {
                AdminCardProxy proxy = new AdminCardProxy(me);
                if (search == null || search.Trim().Length == 0) list = proxy.GetCards(page, order, orderType);
                else list = proxy.SearchCards(page, search, order, orderType);
                count = proxy.CountCards(search);
            }

            if (list != null && list.Count > 0)
            {
                // Totals and data are set only when the page has rows, so an empty page reports
                // the TableData defaults.
                data.recordsFiltered = data.recordsTotal = count;
                data.data = list;
            }

            Response.Write(data.String2Json());

        }

        /// <summary>
        /// Adds one general card. When "effective" is true, the card is sent to devices as a
        /// limited card between "startTime" and "endTime"; otherwise it is dispatched normally and
        /// logged. The duplicate-id rule matches AddAdminCard: the card id must be free among both
        /// general and admin cards.
        /// </summary>
        [HttpPost]
        public void AddGenCard(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "GenCard";
            //Get current operator information
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];

            GenCardEntity card = JsonConvert.DeserializeObject<GenCardEntity>(Request["card"]);
            string startTime = Request["startTime"];
            string endTime = Request["endTime"];
            // Convert.ToInt32 returns 0 for a missing field and throws on text that isn't a
            // number. The value is passed on as the UTC offset for the validity window.
            int timeOffset = Convert.ToInt32(formCol["TimeOffset"]);    //UTC offset
            bool effective = false;
            // TryParse leaves effective false when the field is missing or isn't "true"/"false",
            // so a bad value falls back to ordinary dispatch.
            bool.TryParse(Request["effective"], out effective);     //有效期是否开启
            if (card == null)
            {
                result.StatusCode = 500;
            }
            else
            {
                GenCardProxy genProxy = new GenCardProxy(accountId);
                //检查卡ID是否存在
                AdminCardProxy adminProxy = new AdminCardProxy(accountId);
                GenCardEntity gce = genProxy.GetCardByCardId(card.CardId);
                AdminCardEntity ace = adminProxy.GetCardByCardId(card.CardId);
                if ((gce == null) && (ace == null))
                {
                    //检查卡ID对应的卡关系，如果存在，那么绑定用户卡号，且卡模板字段与关系匹配
                    CardRelProxy rProxy = new CardRelProxy(accountId);
                    CardRelEntity crEntity = rProxy.GetCardRelByCardId(card.CardId);
                    // With a relation for this card id, Position is filled from the relation's
                    // index only when the client sent it blank, while CardIdx is always replaced
                    // by the relation's index.
                    if (crEntity != null)
                    {
                        if (!(card.Position != null && card.Position.Trim().Length != 0)) {
                            card.Position = crEntity.CardIdx;
                    }
                        card.CardIdx = crEntity.CardIdx;                        
                    }

                    //Operate
                    card.OwnerId = accountId;
                    card.CreateTime = TimeUtil.CurrentTime;
                    genProxy.AddCards(new List<GenCardEntity> { card });
                    // If the read-back gives null, nothing is dispatched, yet the response is
                    // still 200 with a serialized null as its message.
                    card = genProxy.GetCardById(card.IdString);
                    
                    if (card != null)
                    {
                        GenCardManage manage = new GenCardManage(accountId);
                        if (effective)
                        {
                            //下发该卡到所在局域网的所有EGS中,设置为限制卡
                            manage.AddLimitationCard(new List<string>{card.IdString}, startTime, endTime, timeOffset);
                        }
                        else
                        {
                            //下发该卡到所在局域网的所有EGS中
                            manage.DispatchCard2Egses(card, me);

                            //Log
                            OperateRecorder.AddLog(accountId, me, "UC_MSG_CARD_ADD", card.CardId);
                        }
                    }
                    result.StatusCode = 200;
                    result.Message = new JavaScriptSerializer().Serialize(card);
                }
                else
                {
                    result.StatusCode = 500;
                    result.Message = LangHelper.GetLangByKey(null, "AC_MSG_CARDID_EXIST");
                }
            }
            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Adds a batch of general cards from the JSON array in "cards". Cards whose id already
        /// exists as a general or admin card are skipped without a message. The rest are stored one
        /// at a time, then sent to devices in one call. The result is 200 if at least one card was
        /// added and 500 otherwise.
        /// </summary>
        [HttpPost]
        public void AddGenCards(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "GenCard";
            //Get current operator information
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];

            List<GenCardEntity> list = JsonConvert.DeserializeObject<List<GenCardEntity>>(Request["cards"]);
            if (list == null || list.Count == 0)
            {
                result.StatusCode = 500;
            }
            else
            {
                List<GenCardEntity> addList = new List<GenCardEntity>();
                GenCardProxy genProxy = new GenCardProxy(accountId);
                //检查卡ID是否存在
                AdminCardProxy adminProxy = new AdminCardProxy(accountId);
                CardRelProxy rProxy = new CardRelProxy(accountId);

                foreach (GenCardEntity card in list)
                {
                    GenCardEntity gce = genProxy.GetCardByCardId(card.CardId);
                    AdminCardEntity ace = adminProxy.GetCardByCardId(card.CardId);
                    if ((gce == null) && (ace == null))
                    {
                        //检查卡ID对应的卡关系，如果存在，那么绑定用户卡号，且卡模板字段与关系匹配

                        card.OwnerId = accountId;
                        card.CreateTime = TimeUtil.CurrentTime;
                        CardRelEntity crEntity = rProxy.GetCardRelByCardId(card.CardId);
                        // Unlike AddGenCard, a relation here overwrites Position as well as
                        // CardIdx, even when the client supplied a Position.
                        if (crEntity != null)
                        {
                            card.Position = crEntity.CardIdx;
                            card.CardIdx = crEntity.CardIdx;                            
                        }

                        //Operate

                        genProxy.AddCards(new List<GenCardEntity> { card });
                        // addList keeps the in-memory entities as posted and adjusted here, not
                        // copies read back from storage.
                        addList.Add(card);

                        //Log
                        OperateRecorder.AddLog(accountId, me, "UC_MSG_CARD_ADD", card.CardId);
                    }
                }

                if (addList.Count > 0)
                {
                    GenCardManage manage = new GenCardManage(accountId);
                    //下发该卡到所在局域网的所有EGS中
                    manage.DispatchCards2Egses(addList, me);
                    result.StatusCode = 200;
                }
                else
                {
                    result.StatusCode = 500;
                }
            }
            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Overwrites the general card whose id is in form field "id". A null card gives 400, and
        /// an id with no stored card gives 500. Location ids, user id, address and card index are
        /// always copied from the stored card, so the bound user and the placement survive the
        /// edit.
        /// </summary>
        [HttpPost]
        public void UpdateGenCard(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "GenCard";
            //Get current operator information
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];

            GenCardEntity card = JsonConvert.DeserializeObject<GenCardEntity>(Request["card"]);
            if (card == null)
            {
                result.StatusCode = 400;
            }
            else
            {
                string id = formCol["id"];
                GenCardProxy proxy = new GenCardProxy(accountId);
                GenCardEntity oldCard = proxy.GetCardById(id);
                if (oldCard == null)
                {
                    result.StatusCode = 500;
                    // This early return writes the 500 response itself, because the shared write
                    // at the end of the method is skipped.
                    Response.Write(result.String2Json());
                    return;
                }
                //Operate
                card.Id = new ObjectId(id);
                card.OwnerId = accountId;
                card.LocationIds = oldCard.LocationIds;
                card.UserId = oldCard.UserId;
                card.SetAddress(oldCard.Address);
                card.CardIdx = oldCard.CardIdx;
                card.CreateTime = TimeUtil.CurrentTime;
                proxy.UpdateCards(new List<GenCardEntity> { card });

                GenCardManage manage = new GenCardManage(accountId);
                //更新该卡到所有EGS中
                manage.UpdateCard2Egses(card, me);

                //Log
                OperateRecorder.AddLog(accountId, me, "UC_MSG_CARD_CHG", card.CardId);
                result.StatusCode = 200;
                result.Message = new JavaScriptSerializer().Serialize(card);
            }
            Response.Write(result.String2Json());


        }

        /// <summary>
        /// Same order as DeleteAdminCard, applied to general cards: remove from devices, log, then
        /// delete the records, with UC_ message keys.
        /// </summary>
        [HttpPost]
        public void DeleteGenCard(FormCollection formCol)
        {
            string[] ids = Request["ids[]"]?.Split(',');
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "GenCard";
            if (ids != null && ids.Length > 0)
            {
                //Get current operator information
                string me = (string)Session["User"];
                string accountId = (string)Session["UserId"];

                GenCardManage manage = new GenCardManage(accountId);
                //将卡从所属EGS中剔除
                manage.RemoveCardsFromEgs(me, ids.ToList());

                //Operate
                GenCardProxy proxy = new GenCardProxy(accountId);
                if (ids.Length == 1)
                {
                    GenCardEntity card = proxy.GetCardById(ids[0]);
                    if (card != null) OperateRecorder.AddLog(accountId, me, "UC_MSG_CARD_DEL", card.CardId);
                }
                else
                {
                    OperateRecorder.AddLog(accountId, me, "UC_MSG_CARD_DEL_MUL", ids.Length + "");
                }
                proxy.DeleteCards(ids.ToList());
                result.StatusCode = 200;
            }
            else
            {
                result.StatusCode = 400;
            }
            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Windows the general cards of an address in memory, 100 at a time, with the same clipping
        /// and totals as GetAdminCardByAddressId.
        /// </summary>
        [HttpPost]
        public void GetGenCardByAddressId(FormCollection formCol)
        {
            TableData<GenCardEntity> data = new TableData<GenCardEntity>();
            int start = int.Parse(formCol["start"]);
            int length = 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string addrId = formCol["addrId"];

            string me = (string)Session["UserId"];
            GenCardManage manage = new GenCardManage(me);
            List<GenCardEntity> list = manage.GetGenCardsInAddress(addrId);
            List<GenCardEntity> result = null;
            if (list != null && list.Count > 0)
            {
                if (list.Count < start + length) length = list.Count - start;
                result = list.GetRange(start, length);
            }

            if (result != null && result.Count > 0)
            {
                data.recordsFiltered = data.recordsTotal = list.Count;
                data.data = result;
            }

            Response.Write(data.String2Json());

        }

        /// <summary>
        /// Returns the general cards bound to "userId" as a serialized array. Status 500 covers
        /// both a null result and an empty list.
        /// </summary>
        [HttpPost]
        public void GetGenCardsByUser(FormCollection formCol)
        {
            string userId = formCol["userId"];
            AjaxResponse res = new AjaxResponse();
            res.StatusCode = 500;

            GenCardProxy db = new GenCardProxy((string)Session["UserId"]);
            var list = db.GetCardByUserId(userId);
            if (list != null && list.Count > 0)
            {
                res.StatusCode = 200;
                res.Message = new JavaScriptSerializer().Serialize(list);
            }

            Response.Write(res.String2Json());
        }

        /// <summary>
        /// Pages general cards the same way GetAdminCardByPage pages admin cards: page is start
        /// divided by 100, and limit agents are served through the agent controller keyed by
        /// TrueUserId.
        /// </summary>
        [HttpPost]
        public void GetGenCardByPage(FormCollection formCol)
        {
            TableData<GenCardEntity> data = new TableData<GenCardEntity>();
            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];
            string me = (string)Session["UserId"];


            string trueId = (string)Session["TrueUserId"];
            string parentId = null;
            AccountEntity entity = _accProxy.GetAccountById(me);
            if (entity != null && entity.ParentId != null)
            {
                AccountEntity agent = _accProxy.GetAccountById(entity.ParentId);
                if (agent != null) parentId = agent.IdString;
            }
            List<GenCardEntity> list = null;
            long count = 0;
            AccountHandler handler = new AccountHandler();
            if (handler.UserIsLimitAgent(trueId))
            {
                AgentGenCardController proxy = new AgentGenCardController(me);
                if (search == null || search.Trim().Length == 0) list = proxy.GetGenCards(trueId, page, order, orderType, out count);
                else list = proxy.SearchGenCards(trueId, page, search, order, orderType, out count);
            }
            else
            {
                GenCardProxy proxy = new GenCardProxy(me);
                if (search == null || search.Trim().Length == 0) list = proxy.GetCards(page, order, orderType);
                else list = proxy.SearchCards(page, search, order, orderType);
                count = proxy.CountCards(search);
            }

            if (list != null && list.Count > 0)
            {
                data.recordsFiltered = data.recordsTotal = count;
                data.data = list;
            }

            Response.Write(data.String2Json());

        }

        /// <summary>
        /// Starts one AssignCardsToEgses task per MAC in "macs[]", each carrying the full list from
        /// "cardIds[]". The reply holds the status of each task that is running after it starts. It
        /// falls back to 500 with UC_TIP_CPE_CONN_FAIL when none is running, and to a bare 500 when
        /// either list is missing.
        /// </summary>
        [HttpPost]
        public void AddCards2Egses(FormCollection formCol)
        {
            string[] macs = Request["macs[]"]?.Split(',');
            string[] cardIds = Request["cardIds[]"]?.Split(',');
            string cardType = formCol["cardType"];
            //Get current operator information
            string me = (string)Session["User"];

            AjaxResponse result = new AjaxResponse();
            result.StatusCode = 500;

            if (macs != null && macs.Length > 0 && cardIds != null && cardIds.Length > 0)
            {
                List<AcsServer.Task.TaskStatus> statusList = new List<AcsServer.Task.TaskStatus>();
                foreach (var mac in macs)
                {
                    AssignCardsToEgses task = new AssignCardsToEgses(mac, cardIds.ToList<string>());
                    // Owner, owner id and card type are set only after the manager accepts the
                    // task. A MAC whose task is refused is skipped without a message.
                    if (AcsProcessTaskManager.GetInstance().AddProcessTask(task))
                    {
                        task.OwnerId = (string)Session["UserId"];
                        task.Owner = me;
                        task.CardType = cardType;
                        task.StartTask();
                        // A status is collected only if the task reports IsPlaying right after
                        // StartTask.
                        if (task.IsPlaying) statusList.Add(TaskStatusManager.GetInstance().GetTaskStatus(task.Key));
                    }
                }

                if (statusList.Count > 0)
                {
                    // One status is sent as a single object with MultiStatus false. Two or more
                    // are sent as an array with MultiStatus true; for example, two running MACs
                    // give an array of two statuses.
                    result.MultiStatus = statusList.Count > 1 ? true : false;
                    result.Message = statusList.Count == 1 ? new JavaScriptSerializer().Serialize(statusList[0]) : new JavaScriptSerializer().Serialize(statusList);
                    result.StatusCode = 200;
                }
                else result.Message = LangHelper.GetLangByKey(null, "UC_TIP_CPE_CONN_FAIL");
            }

            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Starts a RemoveCardFromEgs task that takes the listed cards off the one device named by
        /// "mac". A device found neither online nor accessible is answered at once with
        /// DV_MSG_OFFLINE followed by the MAC in brackets.
        /// </summary>
        [HttpPost]
        public void RemoveCardsFromEgs(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            result.StatusCode = 500;

            string cardType = formCol["cardType"];
            string mac = formCol["mac"];
            string[] cardIds = Request["cardIds[]"]?.Split(',');

            // Either check is enough. The device counts as reachable when DeviceUtil sees it
            // online or AcsUtil sees it accessible.
            if (!(DeviceUtil.DeviceOnline(mac) || AcsUtil.DeviceAccessible(mac)))
            {
                result.StatusCode = 500;
                result.Message = LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";
                Response.Write(result.String2Json());
                return;
            }

            DOCEntity doc = _docProxy.GetDOCByMac(mac, true);
            // A device without a card document, or a request without card ids, falls through to
            // the default bare 500.
            if (cardIds != null && cardIds.Length > 0 && doc != null)
            {

                RemoveCardFromEgs task = new RemoveCardFromEgs(mac);
                // The task key is the MAC, and that same key is later used to fetch the task's
                // status.
                task.SetKey(mac);
                task.Owner = (string)Session["User"];
                task.OwnerId = (string)Session["UserId"];
                task.Mac = mac;
                task.CardType = cardType;
                foreach (var cardId in cardIds)
                {
                    // Ids already in CardSet are skipped, so a request with "A,A" puts A in the
                    // set once, with a null value.
                    if (task.CardSet.Keys.Contains(cardId))
                    {
                        continue;
                    }
                    task.CardSet.Add(cardId, null);
                }
                // Here all task fields are set before the manager sees the task. If it is not
                // accepted, the response stays a bare 500.
                if (AcsProcessTaskManager.GetInstance().AddProcessTask(task))
                {
                    task.StartTask();
                    result.StatusCode = 200;
                    result.Message = new JavaScriptSerializer().Serialize(TaskStatusManager.GetInstance().GetTaskStatus(task.Key));
                }
            }

            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Returns the whole card document for the MAC, serialized, or 400 when there is none.
        /// </summary>
        [HttpPost]
        public void GetCards4Egs(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            string mac = formCol["mac"];
            DOCEntity doc = _docProxy.GetDOCByMac(mac, true);
            if (doc == null)
            {
                result.StatusCode = 400;
            }
            else
            {
                result.StatusCode = 200;
                result.Message = new JavaScriptSerializer().Serialize(doc);
            }

            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Starts a SyncCardFromEgs task keyed by the MAC, after the same online-or-accessible
        /// check as RemoveCardsFromEgs. Only when the manager accepts the task is it started,
        /// logged with the device's address and answered with its status.
        /// </summary>
        [HttpPost]
        public void SyncCardsFromEgs(FormCollection formCol)
        {
            AjaxResponse result = new AjaxResponse();
            result.StatusCode = 500;
            //Get current operator information
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];
            string mac = formCol["mac"];
            if (!(DeviceUtil.DeviceOnline(mac) || AcsUtil.DeviceAccessible(mac)))
            {
                result.StatusCode = 500;
                result.Message = LangHelper.GetLangByKey(null, "DV_MSG_OFFLINE") + "[" + mac + "]";
                Response.Write(result.String2Json());
                return;
            }

            SyncCardFromEgs task = new SyncCardFromEgs(mac);
            task.SetKey(mac);
            task.Owner = me;
            task.OwnerId = accountId;
            task.Mac = mac;
            if (AcsProcessTaskManager.GetInstance().AddProcessTask(task))
            {
                task.StartTask();
                OperateRecorder.AddLog(accountId, me, "UC_MSG_CARD_SYNC", DeviceUtil.GetAddr4Device(mac));
                result.StatusCode = 200;
                result.Message = new JavaScriptSerializer().Serialize(TaskStatusManager.GetInstance().GetTaskStatus(task.Key));
            }

            Response.Write(result.String2Json());
        }


        /// <summary>
        /// Looks up one card relation, preferring a non-blank "cardId" over "cardIdx". With both
        /// blank, or no match, the result is 500.
        /// </summary>
        [HttpPost]
        public void GetCardRel(FormCollection formCol)
        {
            string cardId = formCol["cardId"];
            string cardIdx = formCol["cardIdx"];

            AjaxResponse result = new AjaxResponse();
            CardRelEntity entity = null;

            CardRelProxy proxy = new CardRelProxy((string)Session["UserId"]);
            if (cardId != null && cardId.Trim().Length > 0) entity = proxy.GetCardRelByCardId(cardId);
            else if (cardIdx != null && cardIdx.Trim().Length > 0) entity = proxy.GetCardRelByCardIdx(cardIdx);

            if (entity == null)
            {
                result.StatusCode = 500;
            }
            else
            {
                result.StatusCode = 200;
                result.Message = new JavaScriptSerializer().Serialize(entity);
            }

            Response.Write(result.String2Json());


        }

        /// <summary>
        /// Pages card relations 100 at a time. The totals come from CountCardRels with the same
        /// search and are set only when the page has rows.
        /// </summary>
        [HttpPost]
        public void GetCardRels(FormCollection formCol)
        {
            TableData<CardRelEntity> data = new TableData<CardRelEntity>();
            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string orderType = formCol["orderType"];

            List<CardRelEntity> list = null;
            CardRelProxy proxy = new CardRelProxy((string)Session["UserId"]);
            if (search == null || search.Trim().Length == 0) list = proxy.GetCardRels(page, order, orderType);
            else list = proxy.SearchCardRels(page, search, order, orderType);

            if (list != null && list.Count > 0)
            {
                data.recordsFiltered = data.recordsTotal = proxy.CountCardRels(search);
                data.data = list;
            }

            Response.Write(data.String2Json());

        }

        /// <summary>
        /// Deletes the card relations listed in "ids[]". A single id is logged with its card index,
        /// or with an empty string if that relation isn't found. A batch is logged by its count.
        /// The log is written before DeleteCardRels runs.
        /// </summary>
        [HttpPost]
        public void DeleteCardRels(FormCollection formCol)
        {
            string[] ids = Request["ids[]"]?.Split(',');
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];
            AjaxResponse result = new AjaxResponse();
            result.Controller = "Card";
            result.Action = "GenCard";
            if (ids != null && ids.Length > 0)
            {
                CardRelProxy proxy = new CardRelProxy(accountId);
                if (ids.Length == 1)
                {
                    CardRelEntity card = proxy.GetCardRelById(ids[0]);
                    OperateRecorder.AddLog(accountId, me, "UC_TIP_CARD_REL_DEL", card == null ? "" : card.CardIdx);
                }
                else
                {
                    OperateRecorder.AddLog(accountId, me, "UC_TIP_CARD_REL_MUL_DEL", ids.Length + "");
                }
                proxy.DeleteCardRels(ids.ToList());
                result.StatusCode = 200;
                result.Message = LangHelper.GetLangByKey(null, "UC_TIP_CARD_REL_DEL_DONE");
            }
            else
            {
                result.StatusCode = 400;
            }
            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Calls ClearCardRels on the account's relation proxy with no filter, logs
        /// UC_TIP_CARD_REL_CLEAR and returns 200 on every call. No branch here checks the outcome.
        /// </summary>
        [HttpPost]
        public void CearCardRels()
        {
            string me = (string)Session["User"];
            string accountId = (string)Session["UserId"];
            CardRelProxy proxy = new CardRelProxy(accountId);
            proxy.ClearCardRels();
            OperateRecorder.AddLog(accountId, me, "UC_TIP_CARD_REL_CLEAR", "");
            AjaxResponse result = new AjaxResponse();
            result.StatusCode = 200;
            Response.Write(result.String2Json());
        }

        /// <summary>
        /// Imports card relations from an uploaded spreadsheet, then redirects to GenCard when
        /// "returnPage" is "GenCard" and to Home/Setting otherwise. An empty or missing file skips
        /// the import but redirects the same way.
        /// </summary>
        [HttpPost]
        public ActionResult CardRelateUpload(FormCollection formCol, HttpPostedFileBase file)
        {
            string returnPage = formCol["returnPage"];
            if (file != null && file.ContentLength > 0)
            {
                string me = (string)Session["User"];
                string accountId = (string)Session["UserId"];
                string fileName = Path.GetFileName(file.FileName);
                string ext = Path.GetExtension(fileName);
                // The string comparison is ordinal and case-sensitive, so "list.xls" is accepted
                // while "list.XLS" is refused without a message.
                if (ext != ".xls")
                {
                    if (returnPage != null && returnPage == "GenCard")
                        return RedirectToAction("GenCard");
                    return RedirectToAction("Setting", "Home");
                }
                FileModel model = new FileModel(null, "CardTemp");
                // The stored name is 32 hex digits from a new Guid plus the extension, so uploads
                // with the same client name don't overwrite each other. The client's name survives
                // only in the log.
                string path = model.CurrentDir + "/" + Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
                file.SaveAs(path);

                CardRelHandler handler = new CardRelHandler(accountId);
                // The handler reads the saved file by path. Nothing here deletes the file
                // afterwards.
                handler.Handle(path);

                OperateRecorder.AddLog(accountId, me, "UC_MSG_CARD_RELATE_UPLOAD", fileName);
            }
            if (returnPage != null && returnPage == "GenCard")
                return RedirectToAction("GenCard");
            return RedirectToAction("Setting", "Home");
        }

        /// <summary>
        /// Sends the fixed relation template from the CardTemp directory. The download name carries
        /// the session UserId and the current short time.
        /// </summary>
        [HttpGet]
        public ActionResult GetCardRelTemp()
        {
            FileModel model = new FileModel(null, "CardTemp");
            string path = model.CurrentDir + "/CARD_RELATE_TEMP.xls";
            if (System.IO.File.Exists(path))
            {
                string ext = Path.GetExtension(path);
                string mimeType = FileUtil.GetMimeType(ext);
                return File(path, mimeType, "card-relate-" + (string)Session["UserId"] + "-" + DateTime.Now.ToShortTimeString() + ".xls");
            }
            else
            {
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE"));
                // When the template is missing, the message is written straight to the response,
                // and the null result leaves MVC nothing more to render.
                return null;
            }
        }

        /// <summary>
        /// Imports general cards from an uploaded .xls file and assigns them to the locations in
        /// "locationIds". It always ends with a redirect to Card/GenCard, whether the file was
        /// imported, refused or missing.
        /// </summary>
        [HttpPost]
        public ActionResult ImportGenCards(FormCollection formCol, HttpPostedFileBase file)
        {
            if (file != null && file.ContentLength > 0)
            {
                // RemoveEmptyEntries drops blanks, so "a,,b" becomes the two ids a and b.
                string[] locationIds = formCol["locationIds"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string me = (string)Session["User"];
                string accountId = (string)Session["UserId"];
                string fileName = Path.GetFileName(file.FileName);
                FileModel model = new FileModel(null, "CardTemp");
                string path = model.CurrentDir + "/" + Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
                string ext = Path.GetExtension(fileName);
                // The target path is built before this check, but nothing is written for a file
                // that isn't .xls.
                if (ext != ".xls")return RedirectToAction("GenCard", "Card");
                file.SaveAs(path);

                // The location ids are copied into a LinkedList because that is the type of the
                // handler's LocationIds property.
                LinkedList<string> lList = new LinkedList<string>();
                if (locationIds != null && locationIds.Length > 0)
                {
                    foreach (var item in locationIds)
                    {
                        lList.AddLast(item);
                    }
                }

                    GenCardHandler handler = new GenCardHandler(accountId);
                    handler.LocationIds = lList;
                    handler.Owner = me;
                    handler.Handle(path);
                
                // The log records handler.Count as text after Handle has run.
                OperateRecorder.AddLog(accountId, me, "UC_MSG_IMP_CARD", handler.Count + "");
            }
            return RedirectToAction("GenCard", "Card");
        }


        /// <summary>
        /// Same flow as ImportGenCards, using AdminCardHandler, the AC_MSG_IMP_CARD log key and a
        /// redirect to Card/AdminCard.
        /// </summary>
        [HttpPost]
        public ActionResult ImportAdminCards(FormCollection formCol, HttpPostedFileBase file)
        {
            if (file != null && file.ContentLength > 0)
            {
                string[] locationIds = formCol["locationIds"].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string me = (string)Session["User"];
                string accountId = (string)Session["UserId"];
                string fileName = Path.GetFileName(file.FileName);
                FileModel model = new FileModel(null, "CardTemp");
                string path = model.CurrentDir + "/" + Guid.NewGuid().ToString("N") + Path.GetExtension(fileName);
                string ext = Path.GetExtension(fileName);
                if (ext != ".xls")return RedirectToAction("AdminCard", "Card");
                file.SaveAs(path);

                LinkedList<string> lList = new LinkedList<string>();
                if (locationIds != null && locationIds.Length > 0)
                {
                    foreach (var item in locationIds)
                    {
                        lList.AddLast(item);
                    }
                }

                    AdminCardHandler handler = new AdminCardHandler(accountId);
                    handler.LocationIds = lList;
                    handler.Owner = me;
                    handler.Handle(path);
                
                OperateRecorder.AddLog(accountId, me, "AC_MSG_IMP_CARD", handler.Count + "");
            }
            return RedirectToAction("AdminCard", "Card");
        }

        /// <summary>
        /// Sends the fixed general card import template, or writes ST_MSG_NOT_FOUND_FILE and
        /// returns null when it is missing.
        /// </summary>
        [HttpGet]
        public ActionResult DownloadGenCardTpl()
        {
            FileModel model = new FileModel(null, "CardTemp");
            string path = model.CurrentDir + "/GEN_CARD_TEMP.xls";
            if (System.IO.File.Exists(path))
            {
                string ext = Path.GetExtension(path);
                string mimeType = FileUtil.GetMimeType(ext);
                return File(path, mimeType, "card-import-" + (string)Session["UserId"] + "-" + DateTime.Now.ToShortTimeString() + ".xls");
            }
            else
            {
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE"));
                return null;
            }
        }


        /// <summary>
        /// Sends the admin card import template under an "admin-card-import-" download name and
        /// falls back like the other template downloads.
        /// </summary>
        [HttpGet]
        public ActionResult DownloadAdminCardTpl()
        {
            FileModel model = new FileModel(null, "CardTemp");
            string path = model.CurrentDir + "/ADMIN_CARD_TEMP.xls";
            if (System.IO.File.Exists(path))
            {
                string ext = Path.GetExtension(path);
                string mimeType = FileUtil.GetMimeType(ext);
                return File(path, mimeType, "admin-card-import-" + (string)Session["UserId"] + "-" + DateTime.Now.ToShortTimeString() + ".xls");
            }
            else
            {
                Response.Write(LangHelper.GetLangByKey(null, "ST_MSG_NOT_FOUND_FILE"));
                return null;
            }
        }


        /// <summary>
        /// Pages, 100 at a time, the devices that CardHandler reports for the card in "cardId". A
        /// blank card id returns an empty TableData without any query.
        /// </summary>
        [HttpPost]
        public void GetAccessEgsByPage(FormCollection formCol)
        {
            TableData<DeviceEntity> data = new TableData<DeviceEntity>();
            int start = int.Parse(formCol["start"]);
            int page = start / 100;
            string search = formCol["search"];
            string order = formCol["order"];
            string cardId = formCol["cardId"];
            string orderType = formCol["orderType"];
            if (cardId != null && cardId.Trim().Length > 0)
            {
                long count = 0;
                List<DeviceEntity> list = null;
                CardHandler handler = new CardHandler(cardId);
                if (search == null || search.Trim().Length == 0) list = handler.GetEgs(page, order, orderType, out count);
                else list = handler.SearchEgs(page, search, order, orderType, out count);

                if (list != null && list.Count > 0)
                {
                    // Runs DeviceUtil.BatchStatusCheck on the page just before it is written, and
                    // only when the page has rows.
                    DeviceUtil.BatchStatusCheck(list);
                    data.recordsFiltered = data.recordsTotal = count;
                    data.data = list;
                }
            }
            Response.Write(data.String2Json());

        }
        #endregion
    }
}
