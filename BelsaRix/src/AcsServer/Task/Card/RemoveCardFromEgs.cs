/*
 * Runs a device task that deletes chosen cards from a device's access list. It turns the caller's
 * card ids in CardSet into card numbers, asks the device to upload its card list, and polls that
 * upload's status. It then maps each chosen card to its 1-based position on the device and sends
 * one DeleteObject per card, highest position first. Each successful delete updates the device's
 * DOC card list, CardSet and _cardInfoList and writes an operation log. Steps run through
 * TaskActionList, with each step queueing the next, and a timeout saves whatever is left as a card
 * pending task.
 */
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using BelsaRix.Utils;
using BelsaRix.Modules.Network;
using BelsaRix.Modules.Log;

namespace BelsaRix.AcsServer.Task.Card
{
    public class RemoveCardFromEgs : AcsProcessTask
    {
        private GenCardProxy _genCardProxy   = null;
        private AdminCardProxy _adminCardProxy = null;

        private DOCProxy _docProxy = null;

        /// <summary>
        /// Set once the first method is queued, so the device is notified only once per task.
        /// </summary>
        private bool _notified = false;

        /// <summary>
        /// _curCardId is the card number whose DeleteObject is outstanding. _getCardsReqId keys
        /// both the Upload request and its FollowStatus entry.
        /// </summary>
        private string _curCardId = null;
        private string _getCardsReqId = null;

        /// <summary>
        /// _idxList holds 1-based device positions of cards still to delete, highest first.
        /// _cardInfoList maps caller card ids to card numbers and loses entries as cards are
        /// deleted.
        /// </summary>
        private List<int> _idxList = null;
        private Dictionary<string, string> _cardInfoList = null;

        public string Mac { get;set; }
        public string CardType { get; set; }
        /// <summary>
        /// Keys are the caller's card ids before StartTask and card numbers after GetCardSet.
        /// GetUploadCardResult sets each value to the card's device position as a string and leaves
        /// null for cards not on the device.
        /// </summary>
        public Dictionary<string, string> CardSet { get; set; }

        public RemoveCardFromEgs(string mac) :base(mac){
            Action = "HM_ACT_CARD_REMOVE";
            TaskMethod = "RemoveCardFromEgs";
            this.Mac = mac;
            this.CardSet = new Dictionary<string,string>();
            // GetAllCardTask is the only step queued up front; every later step is queued from a
            // response.
            this.TaskActionList.AddLast(GetAllCardTask);
            _notified = false;

            string ownerId = BelsaRix.Utils.DeviceUtil.GetOwnerIdByMac(mac);
            _genCardProxy = new GenCardProxy(ownerId);
            _adminCardProxy = new AdminCardProxy(ownerId);
            _docProxy = new DOCProxy();
        }

        public override void StartTask()
        {
            // When DeviceIsEgs is false, the task finishes without sending anything.
            if (!DeviceIsEgs())
            {
                this.TaskFinish();
                return;
            }

            // Records the caller's keys before GetCardSet replaces CardSet.
            this.TaskStatusParameters.Add("macs", new List<string> { Mac });
            this.TaskStatusParameters.Add("cardIds", this.CardSet.Keys.ToList());

            // With a PendingTaskId, CardSet is used as given, so its keys must already be card
            // numbers. Otherwise GetCardSet converts ids to numbers.
            if (PendingTaskId== null || PendingTaskId.Trim().Length == 0)
                this.GetCardSet();

            base.StartTask();
        }

        public override void TimeoutOccur()
        {
            base.TimeoutOccur();

            // Saves the unfinished work as a card pending task, marks the result Pending and
            // finishes.
            CardPendingTaskEntity entity = new CardPendingTaskEntity();
            entity.Action = Action;
            entity.Method = TaskMethod;
            entity.Owner = Owner;
            entity.OwnerId = OwnerId;
            entity.CardType = CardType;
            entity.Mac = Mac;
            // _cardInfoList is only built by GetCardSet; a resumed pending task that times out
            // reaches this line with it still null and keeps the card numbers left in CardSet.
            entity.CardIdList = this._cardInfoList != null ? this._cardInfoList.Keys.ToList() : new List<string>();
            entity.CardNumList = this._cardInfoList != null ? this._cardInfoList.Values.ToList() : this.CardSet.Keys.ToList();
            entity.CreateTime = BelsaRix.Utils.TimeUtil.CurrentTime;
            MCardPendingTaskProxy.AddCardPendingTasks(new List<CardPendingTaskEntity> { entity });
            this.TaskResult = "Pending";
            this.TaskFinish();

            // Removes the Upload registered under _getCardsReqId from this device's process
            // control, if a control is returned.
            AcsProcessControl processControl = AcsProcessControlManager.GetInstance().GetProcessControl(Mac, true);
            if (processControl != null)
                processControl.RemoveMethod(_getCardsReqId);
        }

        private void GetAllCardTask()
        {
            // Builds an Upload of the vendor access list file to this server's FreeUploadCards
            // address, with the request id as the query string.
            SubTask subTask = new SubTask(Mac);

            _getCardsReqId = AcsUtil.GetRequestId(Mac);

            Upload upload = new Upload();
            upload.CommandKey =  "M Upload";
            upload.FileType = "4 Vendor access list File";
            upload.Url = "http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/en-US/File/FreeUploadCards?" + _getCardsReqId;
            upload.RequestId = _getCardsReqId;


            // Registers a Processing status under the same request id. GetUploadCardResult polls
            // this entry until its StatusCode becomes Done or Error.
            Controllers.Status st = new Controllers.Status();
            st.Key = _getCardsReqId;
            st.Mac = Mac;
            st.Type = "CardSync";
            st.OwnerId = this.OwnerId;
            st.StatusCode = "Processing";
            st.Action = "HM_ACT_UPLOAD_CARD";
            st.Method = new JavaScriptSerializer().Serialize(upload);

            Controllers.FollowStatus.GetInstance().AddStatus(this._getCardsReqId, st);

            subTask.AddConfirmMehtod(upload);

            this.AddSubTask(subTask);
        }

        private void DeleteGenCardTask()
        {
            // Handles one card per run. It takes the first, and so highest, index in _idxList,
            // finds the CardSet entry whose value equals it, and queues a DeleteObject for that
            // Access instance. The outer break stops after the first index whether or not an entry
            // matched.
            if (this.CardSet != null && this.CardSet.Count() > 0)
            {
                int theIdx = -1;
                foreach (int i in this._idxList)
                {
                    foreach (KeyValuePair<string, string> pair in this.CardSet)
                    {
                        if (pair.Value != null && i + "" == pair.Value)
                        {
                            theIdx = i;
                            this._curCardId = pair.Key;

                            SubTask subTask = new SubTask(Mac);

                            DeleteObject delObj = new DeleteObject("InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access." + pair.Value + ".", pair.Value);
                            subTask.AddConfirmMehtod(delObj);
                            this.AddSubTask(subTask);

                            break;
                        }
                    }

                    break;
                }

                // The index is dropped before any response arrives, so a failed delete is not
                // retried for that card.
                if (theIdx != -1)
                    this._idxList.Remove(theIdx);
            }

            // Re-queues itself while CardSet has any entry. Entries leave CardSet only in
            // ParseDeleteObjectRespMethod on status 0.
            if (this.CardSet != null && this.CardSet.Count() > 0)
            {
                this.TaskActionList.AddLast(DeleteGenCardTask);
            }
        }

        public override void TaskFinish()
        {
            base.TaskFinish();
        }

        public override void AddMethod2Control(AbstractMethod method)
        {
            base.AddMethod2Control(method);

            // The first method added triggers NotifyCpe on a thread-pool thread. A resumed pending
            // task skips the notify but still sets the flag.
            if(!_notified)
            {

                if (this.PendingTaskId == null || this.PendingTaskId.Trim().Length == 0)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem((t) =>
                    {
                        AcsUtil.NotifyCpe(this.Mac, this.GetParentUsername());
                    });
                }

                _notified = true;
            }
        }

        /// <summary>
        /// 通过card的ID设置在设备中的NO的ID
        /// </summary>
        private void GetCardSet()
        {
            // With no cards, CardSet stays as it is and _cardInfoList stays null, a case
            // TimeoutOccur handles.
            if (this.CardSet == null || this.CardSet.Count == 0)
                return;

            Dictionary<string, string> cardSet = new Dictionary<string, string>();
            this._cardInfoList = new Dictionary<string, string>();
            foreach (string cardId in this.CardSet.Keys)
            {
                // Each id is looked up with the proxy that matches CardType. Ids that are not
                // found, and any other CardType, are dropped from the new CardSet.
                if (CardType == "CARD_ADMIN")
                {
                    AdminCardEntity adminCard = _adminCardProxy.GetCardById(cardId);

                    if (adminCard != null)
                    {
                        // Add throws on a duplicate key, and the empty catch keeps the first entry
                        // and moves on.
                        try
                        {
                            cardSet.Add(adminCard.CardId, null);
                        }
                        catch
                        {

                        }

                        try
                        {
                            this._cardInfoList.Add(cardId, adminCard.CardId);
                        }
                        catch
                        {
                        }
                    }
                }
                else if (CardType == "CARD_GEN")
                {
                    GenCardEntity genCard = _genCardProxy.GetCardById(cardId);

                    if (genCard != null)
                    {
                        try
                        {
                            cardSet.Add(genCard.CardId, null);
                        }
                        catch { }

                        try
                        {
                            this._cardInfoList.Add(cardId, genCard.CardId);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Example: CardSet {"17", "18"} whose cards are numbered "A100" and "A200" becomes
            // {"A100": null, "A200": null}, and _cardInfoList becomes {"17": "A100", "18":
            // "A200"}.
            this.CardSet = cardSet;
        }


        private void ParseUploadRespMethod(UploadResponse uploadResp)
        {
            // Only queues the polling step, so the wait runs as the next task action rather than
            // inside the response handler.
            this.TaskActionList.AddLast(GetUploadCardResult);
        }

        private void GetUploadCardResult()
        {
            bool getSuccess = false;
            // Polls once a second for up to 300 tries (about five minutes), blocking the thread.
            // If the status is missing or never reaches Done or Error, the loop ends and nothing
            // further is queued.
            int waitTime = 5 * 60;

            while (waitTime > 0)
            {
                Controllers.Status status = Controllers.FollowStatus.GetInstance().GetStatus(this._getCardsReqId);

                if (status != null)
                {
                    switch (status.StatusCode)
                    {
                        case "Done":
                            {
                                this._idxList = new List<int>();

                                if (CardType == "CARD_ADMIN")
                                {
                                    // Both card types read ExData as List<GenCardEntity>. Any
                                    // other type throws InvalidCastException, and null or an empty
                                    // list leaves _idxList empty.
                                    List<GenCardEntity> cardList = (List<GenCardEntity>)status.GetExData();
                                    if (cardList != null && cardList.Count > 0)
                                    {
                                        for (int i = 0; i < cardList.Count; i++)
                                        {
                                            // Example: device list [A, B, C] with CardSet {B, C}
                                            // sets B="2" and C="3" and gives _idxList [2, 3],
                                            // which the sort below turns into [3, 2].
                                            if (this.CardSet.Keys.Contains(cardList[i].CardId))
                                            {
                                                this._idxList.Add(i + 1);
                                                this.CardSet[cardList[i].CardId] = (i + 1) + "";
                                            }
                                        }
                                    }
                                }
                                else if (CardType == "CARD_GEN")
                                {
                                    List<GenCardEntity> cardList = (List<GenCardEntity>)status.GetExData();
                                    if (cardList != null && cardList.Count > 0)
                                    {
                                        for (int i = 0; i < cardList.Count; i++)
                                        {
                                            if (this.CardSet.Keys.Contains(cardList[i].CardId))
                                            {
                                                this._idxList.Add(i + 1);
                                                this.CardSet[cardList[i].CardId] = (i + 1) + "";
                                            }
                                        }
                                    }
                                }

                                // Descending order makes DeleteGenCardTask delete the highest
                                // position first.
                                this._idxList.Sort(new Comparison<int>((a, b) =>
                                {
                                    return b.CompareTo(a);
                                }));

                                getSuccess = true;
                                // After Done or Error, waitTime falls to -1 below and one more
                                // one-second sleep runs before the loop exits.
                                waitTime = 0;
                                break;
                            }
                        case "Error":
                            {
                                // Marks the task status failed with CS_FAIL_GET_CARD and stops the
                                // task; no delete is queued.
                                TaskStatusManager.GetInstance().FinalTaskStatusInError(this.Key, 1, "CS_FAIL_GET_CARD");
                                this.StopTask();
                                waitTime = 0;
                                break;
                            }
                    }
                }

                waitTime--;
                System.Threading.Thread.Sleep(1000);
            }

            if (getSuccess)
                this.DeleteGenCardTask();
        }

        private void ParseDeleteObjectRespMethod(DeleteObjectResponse deleteObjectResp)
        {
            // Only status 0 does any bookkeeping; any other status leaves CardSet, _cardInfoList
            // and the DOC unchanged.
            if (deleteObjectResp.Status == 0)
            {
                DOCEntity doc = null;
                string addr = null;

                // The card is found by its number in _curCardId. Its entity Id string is then
                // removed from _cardInfoList and from the DOC's card id list, and the DOC is saved
                // only if that list held the id.
                doc = _docProxy.GetDOCByMac(this.Mac, true);

                if (this.CardType == "CARD_ADMIN")
                {
                    AdminCardEntity delCardEntity = _adminCardProxy.GetCardByCardId(this._curCardId);
                    if (delCardEntity != null)
                    {
                        if (doc != null && doc.AdminCardIdList != null)
                        {
                            string docCardId = delCardEntity.Id.ToString();
                            if (_cardInfoList != null)
                                _cardInfoList.Remove(docCardId);
                            if (doc.AdminCardIdList.Contains(docCardId))
                            {
                                doc.AdminCardIdList.Remove(docCardId);
                                _docProxy.UpdateDOCs(new List<DOCEntity>() { doc });
                            }
                        }
                    }
                }
                else if (this.CardType == "CARD_GEN")
                {
                    GenCardEntity delCardEntity = _genCardProxy.GetCardByCardId(this._curCardId);
                    if (delCardEntity != null)
                    {
                        if (doc != null && doc.GenCardIdList != null)
                        {
                            string docCardId = delCardEntity.Id.ToString();
                            if (_cardInfoList != null)
                                _cardInfoList.Remove(docCardId);
                            if (doc.GenCardIdList.Contains(docCardId))
                            {
                                doc.GenCardIdList.Remove(docCardId);
                                _docProxy.UpdateDOCs(new List<DOCEntity>() { doc });
                            }
                        }
                    }
                }

                // Removing the card number lets DeleteGenCardTask stop re-queuing once every card
                // is gone.
                CardSet.Remove(_curCardId);

                // The log target joins the card number and the device address with a comma.
                addr = _curCardId + "," + BelsaRix.Utils.DeviceUtil.GetAddr4Device(this.Mac);

                OperateRecorder.AddLog(this.OwnerId, this.Owner, this.CardType == "CARD_ADMIN" ? "UC_MSG_ADMIN_CARD_REMOVE" : "UC_MSG_CARD_REMOVE", addr, null);
            }
        }

        public void ParseFault(Fault faultMethod)
        {
            // Copies the fault details onto the task; base.RevAndConfirmMethod still runs
            // afterwards.
            this.FaultCode = faultMethod.FaultStt.FaultCode;
            this.FaultString = faultMethod.FaultStt.FaultString;
        }

        public override void RevAndConfirmMethod(AbstractMethod method)
        {
            if (method is UploadResponse)
            {
                ParseUploadRespMethod((UploadResponse)method);
            }
            else if(method is DeleteObjectResponse)
            {
                ParseDeleteObjectRespMethod((DeleteObjectResponse)method);
            }
            else if (method is Fault)
            {
                ParseFault((Fault)method);
            }

            // Runs for every method type after the handling above.
            base.RevAndConfirmMethod(method);
        }
    }
}
