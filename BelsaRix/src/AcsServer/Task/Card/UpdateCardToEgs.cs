/*
 * Updates one existing access card on a door-phone device, using the card's position in the
 * device's own list as the parameter path. First an Upload command asks the device to send its
 * whole access list to this server, tracked in FollowStatus under a request id. After the
 * UploadResponse, the task polls for the parsed list for up to 300 seconds, finds the card's
 * 1-based index and sends one SetParameterValues with the card's fields under that index. Steps
 * run through TaskActionList: GetAllCardTask is queued in the constructor, GetUploadCardResult
 * when the upload is confirmed. Card and CardType must be set before StartTask.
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
using BelsaRix.Modules.Log;
using BelsaRix.Modules.Network;
using BelsaRix.Utils;
namespace BelsaRix.AcsServer.Task.Card
{
    public class UpdateCardToEgs : AcsProcessTask
    {
        /// <summary>
        /// The parameterless form passes a null MAC.
        /// </summary>
        public UpdateCardToEgs() : this(null)
        {

        }
        /// <summary>
        /// Limits the device notification in AddMethod2Control to the first added method.
        /// </summary>
        bool _notified = false;
        /// <summary>
        /// Request id of the upload: it keys the FollowStatus entry, is the URL query, and is used
        /// on timeout to remove the outstanding method.
        /// </summary>
        string _getCardsReqId = null;
        public UpdateCardToEgs(string mac)
            : base(mac)
        {
            _notified = false;

            this.Action = "HM_ACT_CARD_UPDATE";
            this.TaskMethod = "UpdateCardToEgs";

            Mac = mac;
            ParamVals = new ParameterValueStructList();
            // First step of the task: request the device's card list.
            TaskActionList.AddLast(GetAllCardTask);
        }

        public string Mac { get; private set; }
        public object Card { get; set; }
        public string CardType { get; set; }

        /// <summary>
        /// Parameters for the final SetParameterValues; GetUpdateParameterValues fills them only
        /// after the card is found on the device.
        /// </summary>
        ParameterValueStructList ParamVals { get; set; }


        public override void StartTask()
        {
            if (!DeviceIsEgs())
            {
                TaskFinish();
                return;
            }

            // Card must match CardType, an AdminCardEntity for "CARD_ADMIN" or a GenCardEntity for
            // "CARD_GEN", or the cast throws; any other type leaves a null card id in the status.
            string cardId = null;
            if(CardType == "CARD_ADMIN")
            {
                cardId = ((AdminCardEntity)Card).CardId;
            }
            else if(CardType == "CARD_GEN")
            {
                cardId = ((GenCardEntity)Card).CardId;
            }
            this.TaskStatusParameters.Add("macs", new List<string> { this.Mac });
            this.TaskStatusParameters.Add("cardIds", new List<string> { cardId });
            base.StartTask();
        }

        public override void TimeoutOccur()
        {
            base.TimeoutOccur();
            // A timeout saves the card's stored id (IdString) as a pending task, marks the result
            // Pending, finishes the task and drops the outstanding upload request from the
            // device's process control.
            string cardId = null;
            if (CardType == "CARD_ADMIN")
            {
                cardId = ((AdminCardEntity)Card).IdString;
            }
            else if (CardType == "CARD_GEN")
            {
                cardId = ((GenCardEntity)Card).IdString;
            }
            CardPendingTaskEntity entity = new CardPendingTaskEntity();
            entity.Action = this.Action;
            entity.Method = this.TaskMethod;
            entity.Owner = this.Owner;
            entity.OwnerId = this.OwnerId;

            entity.CardType = CardType;
            entity.Mac = Mac;
            entity.CardIdList = new List<string> { cardId };
            entity.CreateTime = TimeUtil.CurrentTime;

            MCardPendingTaskProxy.AddCardPendingTasks(new List<CardPendingTaskEntity> { entity });

            TaskResult = "Pending";
            TaskFinish();

            AcsProcessControl control = AcsProcessControlManager.GetInstance().GetProcessControl(Mac, true);
            if (control != null)
                control.RemoveMethod(_getCardsReqId);
        }

        void GetAllCardTask()
        {
            SubTask subTask = new SubTask(Mac);
             // The same id ties together the upload URL, the Upload command and the FollowStatus
             // entry, so GetUploadCardResult can read back the result stored under it.
             _getCardsReqId = AcsUtil.GetRequestId(Mac);
            Upload uploadCmd = new Upload();
            uploadCmd.CommandKey = "M Upload";
            uploadCmd.FileType = "4 Vendor access list File";
            // The device is told to upload its access list to this server's FreeUploadCards
            // endpoint, with the request id as the whole query string.
            uploadCmd.Url = ("http://" + NetworkUtil.GetDomain() + ":" + NetworkUtil.GetServerPort() + "/en-US/File/FreeUploadCards?" + _getCardsReqId);
            uploadCmd.RequestId = _getCardsReqId;

            Controllers.Status followStatus = new Controllers.Status();
            followStatus.Key = _getCardsReqId;
            followStatus.Mac = Mac;
            followStatus.Type = "CardSync";
            followStatus.OwnerId = OwnerId;
            followStatus.StatusCode = "Processing";
            followStatus.Action = "HM_ACT_UPLOAD_CARD";
            followStatus.Method = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(uploadCmd);
            // Registered as "Processing"; GetUploadCardResult waits for this entry to become
            // "Done" or "Error".
            FollowStatus.GetInstance().AddStatus(_getCardsReqId, followStatus);
            subTask.AddConfirmMehtod(uploadCmd);
            AddSubTask(subTask);
        }

        /// <summary>
        /// All collected ParamVals go to the device in one SetParameterValues call.
        /// </summary>
        void UpdateGenCardTask()
        {
            SubTask subTask = new SubTask(Mac);
            SetParameterValues setParaVal = new SetParameterValues();
            setParaVal.M_ParameterList.AddParamValues(ParamVals.ToList());
            subTask.AddConfirmMehtod(setParaVal);
            AddSubTask(subTask);

        }

        public override void AddMethod2Control(AbstractMethod method)
        {
            base.AddMethod2Control(method);

            // _notified is set even when the notification is skipped for a pending task, so no
            // later method notifies either.
            if (!_notified)
            {
                if (PendingTaskId == null || PendingTaskId.Trim().Length == 0)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate(object t)
                    {
                        AcsUtil.NotifyCpe(Mac, GetParentUsername());
                    });
                }
                _notified = true;
            }
        }

        public override void TaskFinish()
        {
            base.TaskFinish();
        }

        void ParseUploadRespMethod(UploadResponse uploadResp)
        {
            // Confirming the upload only queues the polling step; the card list itself arrives
            // through the FollowStatus entry.
            TaskActionList.AddLast(GetUploadCardResult);
        }
        void GetUploadCardResult()
        {
            // Polls once a second for about 300 seconds; a missing entry or any status other than
            // Done or Error just waits. Setting timeSecond to 0 ends the loop after that pass's
            // one-second sleep, and only a found card sends the update.
            bool done = false;
            int timeSecond = 300;
            while (timeSecond > 0)
            {
                Controllers.Status uploadStatus = FollowStatus.GetInstance().GetStatus(_getCardsReqId);
                if (uploadStatus != null)
                {
                    switch (uploadStatus.StatusCode)
                    {
                        case "Done":

                            string paramPath = null;
                            if (CardType == "CARD_ADMIN")
                            {
                                List<GenCardEntity> cardList = (List<GenCardEntity>)uploadStatus.GetExData();
                                if (cardList != null && cardList.Count > 0)
                                {
                                    // The loop does not stop at a match, so with duplicate card
                                    // numbers the last wins. The list index is 0-based but the
                                    // path instance is 1-based: a card at index 2 gives
                                    // "...Access.3".
                                    for (int index = 0; index < cardList.Count; index++)
                                    {
                                        if (((AdminCardEntity)Card).CardId == cardList[index].CardId)
                                        {
                                            paramPath = "InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access." + (index + 1);
                                        }
                                    }
                                }
                            }
                            else if (CardType == "CARD_GEN")
                            {
                                List<GenCardEntity> cardList = (List<GenCardEntity>)uploadStatus.GetExData();
                                if (cardList != null && cardList.Count > 0)
                                {
                                    for (int index = 0; index < cardList.Count; index++)
                                    {
                                        if (((GenCardEntity)Card).CardId == cardList[index].CardId)
                                        {
                                            paramPath = "InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access." + (index + 1);
                                        }
                                    }
                                }
                            }

                            // When no match is found, the task finishes in error and no
                            // SetParameterValues is sent.
                            if (paramPath == null)
                            {
                                this.FaultCode = 1;
                                this.FaultString = "CS_FAIL_GET_CARD";
                                timeSecond = 0;
                                break;
                            }
                            GetUpdateParameterValues(paramPath);

                            done = true;
                            timeSecond = 0;
                            break;

                        case "Error":
                            // A failed upload marks the task status as error and stops the task;
                            // no update is sent.
                            TaskStatusManager.GetInstance().FinalTaskStatusInError(Key, 1, "CS_FAIL_GET_CARD");
                            this.StopTask();
                            timeSecond = 0;
                            break;
                    }
                }
                timeSecond--;
                System.Threading.Thread.Sleep(1000);
            }
            if (done)
                UpdateGenCardTask();
        }

        /// <summary>
        /// Names are built from the instance path, e.g. "...Access.3" gives "...Access.3.Name".
        /// Admin cards set five fields and general cards twelve, all typed "string".
        /// </summary>
        void GetUpdateParameterValues(string prefix)
        {
            if (CardType == "CARD_ADMIN")
            {
                ParamVals.Add(new ParameterValueStruct(prefix + ".ID", ((AdminCardEntity)Card).CardId, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Name", ((AdminCardEntity)Card).Name, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".CardState", ((AdminCardEntity)Card).CardStatus, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Department", ((AdminCardEntity)Card).Department, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Position", ((AdminCardEntity)Card).Position, "string"));
            }
            else if (CardType == "CARD_GEN")
            {
                ParamVals.Add(new ParameterValueStruct(prefix + ".ID", ((GenCardEntity)Card).CardId, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Name", ((GenCardEntity)Card).Name, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".CardState", ((GenCardEntity)Card).CardStatus, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Department", ((GenCardEntity)Card).Department, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Position", ((GenCardEntity)Card).Position, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Type", ((GenCardEntity)Card).Type, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Location", ((GenCardEntity)Card).Location, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Number", ((GenCardEntity)Card).Number, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".FwdNumber", ((GenCardEntity)Card).FwdNumber, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".AccessCode", ((GenCardEntity)Card).AccessCode, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".DoubleAuth", ((GenCardEntity)Card).DoubleAuth, "string"));
                ParamVals.Add(new ParameterValueStruct(prefix + ".Profile", ((GenCardEntity)Card).Profile, "string"));
            }
        }

        public void ParseFault(Fault faultMethod)
        {
            // Only records the fault's code and text; TaskResult is not changed here.
            this.FaultCode = faultMethod.FaultStt.FaultCode;
            this.FaultString = faultMethod.FaultStt.FaultString;
        }

        public override void RevAndConfirmMethod(AbstractMethod method)
        {
            // Only UploadResponse and Fault get handling here; every method, including the
            // SetParameterValues reply, still goes to the base.
            if (method is UploadResponse)
            {
                ParseUploadRespMethod((UploadResponse)method);
            }
            else if (method is Fault)
            {
                ParseFault((Fault)method);
            }

            base.RevAndConfirmMethod(method);
        }
    }
}
