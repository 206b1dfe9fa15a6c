/*
 * Pushes a list of access cards to one door-phone device by sending one AddObject command per card
 * under the vendor access-list path. StartTask looks each requested id up in the admin or general
 * card store, chosen by CardType, and queues a single SubTask holding those commands. Each
 * AddObjectResponse with status 0 writes an operation log entry and binds the card to the device's
 * DOC record. A timeout puts the current card on a retry list, which TaskFinish stores as a
 * pending task. CardType and the owner must be set before StartTask runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Controllers;
using BelsaRix.Modules;
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Network;
using BelsaRix.Utils;
namespace BelsaRix.AcsServer.Task.Card
{
    public class AssignCardsToEgses : AcsProcessTask
    {
        /// <summary>
        /// Object path under which AddObject creates a new access-list entry on the device; it ends
        /// with a dot, as AddObject needs for a table object.
        /// </summary>
        const string CMD_ADD_CARD = "InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access.";
        /// <summary>
        /// Selects both the card store and the value format: "CARD_ADMIN" or "CARD_GEN". Any other
        /// value queues no commands, binds nothing and adds nothing to the retry list.
        /// </summary>
        public string CardType { get; set; }

        string _mac = null;
        DOCProxy _docProxy = null;
        /// <summary>
        /// Requested ids after duplicates are removed; each is looked up in the card store when the
        /// commands are built.
        /// </summary>
        List<string> _cardIdList = null;
        /// <summary>
        /// Stored ids (IdString) of cards whose command timed out; TaskFinish saves them as one
        /// pending task.
        /// </summary>
        List<string> _retryCardIdList = null;
        public AssignCardsToEgses(string mac,List<string> cardIds)
            : base(null)
        {
            _mac = mac;

            _cardIdList = cardIds;
            // Duplicates are removed so each card is added once, but the status parameters below
            // still get the list as passed in, duplicates included. A null list throws here.
            _cardIdList = _cardIdList.Distinct().ToList();
            _retryCardIdList = new List<string>();

            _docProxy = new DOCProxy();

            this.Action = "HM_ACT_CARD_ASS";
            this.TaskMethod = "AssignCardsToEgses";
            this.TaskStatusParameters.Add("macs", new List<string> { this._mac });
            this.TaskStatusParameters.Add("cardIds", cardIds);

            this.SetKey(_mac);
        }

        public override void StartTask()
        {
            // A device that is not an EGS finishes the task at once without any command being
            // queued.
            if (!DeviceIsEgs())
            {
                base.TaskFinish();
                return;
            }

            // AddTasks runs before base.StartTask, so the subtask is already queued when the base
            // start runs.
            AddTasks();
            base.StartTask();
        }

        public override void TimeoutOccur()
        {
            base.TimeoutOccur();
            // This is the only FailRecord call that passes true, so only a timeout puts a card on
            // the retry list. RevAndConfirmMethod(null) below matches neither response branch, so
            // only the base handling runs.
            FailRecord(true);
            base.RevAndConfirmMethod(null);
        }

        /// <summary>
        /// 筛选出数据库内的通用卡
        /// </summary>
        List<GenCardEntity> FiltNewGenCard(string mac)
        {
            // The owner is resolved from the MAC, so only that owner's cards are found; ids with
            // no card are dropped, so the result may be shorter than _cardIdList or empty, and it
            // keeps that list's order.
            string ownderId = DeviceUtil.GetOwnerIdByMac(mac);
            List<GenCardEntity> genCards = new List<GenCardEntity>();
            GenCardProxy proxy = new GenCardProxy(ownderId);
            foreach (string cardId in _cardIdList)
            {
                GenCardEntity genCard = proxy.GetCardById(cardId);
                if (genCard != null)
                    genCards.Add(genCard);
            }
            return genCards;
        }
        /// <summary>
        /// 筛选出数据库内的管理卡
        /// </summary>
        List<AdminCardEntity> FiltNewAdminCard(string mac)
        {
            // Same lookup as FiltNewGenCard, but against the admin card store.
            string ownderId = DeviceUtil.GetOwnerIdByMac(mac);
            List<AdminCardEntity> adminCards = new List<AdminCardEntity>();
            AdminCardProxy proxy = new AdminCardProxy(ownderId);
            foreach (string cardId in _cardIdList)
            {
                AdminCardEntity adminCard = proxy.GetCardById(cardId);
                if (adminCard != null)
                    adminCards.Add(adminCard);
            }
            return adminCards;
        }

        /// <summary>
        /// Builds one SubTask with an AddObject per found card; when no card is found, or CardType
        /// is neither value, no subtask is added.
        /// </summary>
        void AddTasks()
        {
            if (CardType == "CARD_ADMIN")
            {
                List<AdminCardEntity> newAdminCards = FiltNewAdminCard(_mac);
                if (newAdminCards.Count > 0)
                {
                    SubTask subTask = new SubTask(_mac);
                    foreach (AdminCardEntity adminCard in newAdminCards)
                    {
                        // Admin cards send five Key=Value fields joined by commas, e.g. a card
                        // named Ann with ID 1001 starts "Name=Ann,ID=1001,Department=...".
                        string addCardVal = "Name=" + adminCard.Name + ",ID=" + adminCard.CardId + ",Department=" + adminCard.Department + ",Position=" + adminCard.Position + ",CardState=" + adminCard.CardStatus;
                        AddObject addObj = new AddObject(CMD_ADD_CARD, addCardVal);
                        // Mark keeps the entity so ParseAddObjectResMethod and FailRecord can tell
                        // which card the current command was for.
                        addObj.Mark = adminCard;
                        subTask.AddConfirmMehtod(addObj);
                    }
                    AddSubTask(subTask);
                }
            }
            else if (CardType == "CARD_GEN")
            {
                List<GenCardEntity> newGenCards = FiltNewGenCard(_mac);
                if (newGenCards.Count > 0)
                {
                    SubTask subTask = new SubTask(_mac);
                    foreach (GenCardEntity genCard in newGenCards)
                    {
                        string addCardVal = null;
                        // A card judged privileged gets a short string with only Name, ID,
                        // Department, CardState and Type; any other card gets all twelve fields.
                        if (this.CardIsPrivilege(this._mac, genCard))
                        {
                            addCardVal = "Name=" + genCard.Name + ",ID=" + genCard.CardId + ",Department=" + genCard.Department + ",CardState=" + genCard.CardStatus + ",Type=" + genCard.Type;
                        }
                        else
                        {
                            addCardVal = "Name=" + genCard.Name + ",ID=" + genCard.CardId + ",Department=" + genCard.Department + ",Position=" + genCard.Position + ",Location=" + genCard.Location + ",Number=" + genCard.Number + ",FwdNumber=" + genCard.FwdNumber + ",AccessCode=" + genCard.AccessCode + ",CardState=" + genCard.CardStatus + ",DoubleAuth=" + genCard.DoubleAuth + ",Profile=" + genCard.Profile + ",Type=" + genCard.Type;
                        }
                        AddObject addObj = new AddObject(CMD_ADD_CARD, addCardVal);
                        addObj.Mark = genCard;
                        subTask.AddConfirmMehtod(addObj);
                    }
                    AddSubTask(subTask);
                }
            }
        }

        /// <summary>
        /// True when the first DOA of the task owner whose EgsMacList holds this MAC has a location
        /// missing from the card's LocationIds. Example: DOA locations {A, B} and card {A} give
        /// true, since B is missing; card {A, B, C} gives false. The break means only that first
        /// matching DOA is checked. A blank MAC, null card or card with no locations gives false.
        /// </summary>
        private bool CardIsPrivilege(string mac, GenCardEntity card)
        {
            if ((mac == null || mac.Trim().Length == 0) || (card == null || card.LocationIds == null) || card.LocationIds.Count == 0)
            {
                return false;
            }

            DOAProxy proxy = new DOAProxy();
            // Uses the task's OwnerId, not an owner taken from the card.
            var doaList = proxy.GetDOAByUser(this.OwnerId);
            if (doaList == null || doaList.Count == 0)
            {
                return false;
            }

            foreach (var doa in doaList)
            {
                if (doa.EgsMacList != null && doa.EgsMacList.Contains(mac))
                {
                    string[] locations = new string[doa.LocationIds.Count];
                    doa.LocationIds.CopyTo(locations, 0);
                    for (int index = 0; index < locations.Length; index++)
                    {
                        if (!card.LocationIds.Contains(locations[index]))
                        {
                            return true;
                        }
                    }
                    break;
                }
            }

            return false;
        }
        /// <summary>
        /// While the task is not run from a pending task (PendingTaskId blank), each added method
        /// queues a device notification on a thread-pool thread so the caller does not wait for it;
        /// nothing is sent while CurrentTask is null.
        /// </summary>
        public override void AddMethod2Control(AbstractMethod method)
        {
            base.AddMethod2Control(method);

            if ((this.PendingTaskId == null) || (this.PendingTaskId.Trim().Length == 0))
            {
                if (this.CurrentTask != null)
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate(object t)
                    {
                        AcsUtil.NotifyCpe(this.CurrentTask.Mac, this.GetParentUsername());
                    });
            }
        }

        public override void SubTaskFinish()
        {
            base.SubTaskFinish();
        }

        public override void TaskFinish()
        {
            base.TaskFinish();
            // Retry ids are saved after base.TaskFinish, and only for a non-blank MAC with at
            // least one timed-out card.
            if ((_mac != null && _mac.Trim().Length > 0) && _retryCardIdList.Count > 0)
                AddPendingTask(_mac, _retryCardIdList);
        }

        void AddPendingTask(string mac, List<string> cardIdList)
        {
            // One pending entry holds all retry ids together with this task's action, method,
            // owner and card type.
            CardPendingTaskEntity entity = new CardPendingTaskEntity();
            entity.Action = this.Action;
            entity.Method = this.TaskMethod;
            entity.Owner = this.Owner;
            entity.OwnerId = this.OwnerId;

            entity.CardType = this.CardType;
            entity.Mac = mac;
            entity.CardIdList = cardIdList;
            entity.CreateTime = TimeUtil.CurrentTime;

            MCardPendingTaskProxy.AddCardPendingTasks(new List<CardPendingTaskEntity> { entity });
        }

        /// <summary>
        /// Adds the card's stored id to the matching list of the device's DOC record, creating the
        /// record if none exists. An id already listed causes no write, so binding twice is
        /// harmless; a null id or MAC does nothing.
        /// </summary>
        private void Bind(string cardId, string mac)
        {
            if (cardId == null || mac == null)
                return;

            DOCEntity doc = _docProxy.GetDOCByMac(mac, true);
            if (doc == null)
            {
                doc = new DOCEntity();

                doc.OwnerId = OwnerId;
                doc.Mac = mac;
                doc.CreateTime = TimeUtil.CurrentTime;

                if (CardType == "CARD_ADMIN")
                {
                    doc.AdminCardIdList = new List<string> { cardId };
                }
                else if (CardType == "CARD_GEN")
                {
                    doc.GenCardIdList = new List<string> { cardId };
                }

                _docProxy.AddDOCs(new List<DOCEntity> { doc });
            }
            else
            {
                // OwnerId is overwritten here but only written back when an id is actually added.
                doc.OwnerId = OwnerId;
                if (CardType == "CARD_ADMIN")
                {
                    if (doc.AdminCardIdList == null)
                        doc.AdminCardIdList = new List<string>();

                    if (!doc.AdminCardIdList.Contains(cardId))
                    {
                        doc.AdminCardIdList.Add(cardId);
                        _docProxy.UpdateDOCs(new List<DOCEntity> { doc });
                    }
                }
				else if (CardType == "CARD_GEN")
                {
                    if (doc.GenCardIdList == null)
                        doc.GenCardIdList = new List<string>();

                    if (!doc.GenCardIdList.Contains(cardId))
                    {
                        doc.GenCardIdList.Add(cardId);
                        _docProxy.UpdateDOCs(new List<DOCEntity> { doc });
                    }
                }
            }
        }

        void ParseAddObjectResMethod(AddObjectResponse addObjectResp)
        {
            // FailRecord without retry returns at once, so a nonzero status is neither logged,
            // bound nor retried.
            if (addObjectResp.Status != 0)
            {
                FailRecord();
                return;
            }
            // The cast relies on the current method being one of the AddObject commands built in
            // AddTasks, with Mark holding its card.
            AddObject addObjCmd = (AddObject)this.CurrentTask.CurrentMethod;
            string mongoId = null;
            if (CardType == "CARD_ADMIN")
            {
                mongoId = ((AdminCardEntity)addObjCmd.Mark).Id.ToString();
                OperateRecorder.AddLog(this.OwnerId, this.Owner,
                    "UC_MSG_ADMIN_CARD_ASSIGN", ((AdminCardEntity)addObjCmd.Mark).CardId + "," + DeviceUtil.GetAddr4Device(this.CurrentTask.Mac), null);
            }
            else if (CardType == "CARD_GEN")
            {
                mongoId = ((GenCardEntity)addObjCmd.Mark).Id.ToString();
                OperateRecorder.AddLog(this.OwnerId, this.Owner,
                    "UC_MSG_CARD_ASSIGN", ((GenCardEntity)addObjCmd.Mark).CardId + "," + DeviceUtil.GetAddr4Device(this.CurrentTask.Mac), null);
            }
            // For any other CardType mongoId stays null and Bind returns without writing.
            Bind(mongoId, this.CurrentTask.Mac);
        }

        private void FailRecord(bool retry = false)
        {
            if (!retry)
                return;

            // The stored id (IdString) of the card, not its card number, goes on the retry list.
            AddObject addObjCmd = (AddObject)this.CurrentTask.CurrentMethod;
            if (CardType == "CARD_ADMIN")
            {
                AdminCardEntity adminCard = (AdminCardEntity)addObjCmd.Mark;
                this._retryCardIdList.Add(adminCard.IdString);
            }
            else if (CardType == "CARD_GEN")
            {
                GenCardEntity genCard = (GenCardEntity)addObjCmd.Mark;
                this._retryCardIdList.Add(genCard.IdString);
            }
        }

        /// <summary>
        /// Records the fault's code and text and marks the result Error; FailRecord runs without
        /// retry, so the card is not retried.
        /// </summary>
        public void ParseFault(Fault faultMethod)
        {
            FaultCode = faultMethod.FaultStt.FaultCode;
            FaultString = faultMethod.FaultStt.FaultString;
            FailRecord();
            TaskResult = "Error";
        }

        public override void RevAndConfirmMethod(AbstractMethod method)
        {
            // Response handling runs before the base call.
            if (method is AddObjectResponse)
                ParseAddObjectResMethod((AddObjectResponse)method);
            else if (method is Fault)
                ParseFault((Fault)method);

            base.RevAndConfirmMethod(method);
        }
    }
}
