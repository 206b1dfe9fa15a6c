/*
 * Synchronizes a door-phone's card list into the server: after the device-type check in StartTask,
 * the constructor-queued SyncCardTask sends one GetParameterValues request for the whole Access
 * subtree. The response comes back through RevAndConfirmMethod, which walks the returned
 * parameters in order and groups those sharing an entry prefix into one GenCardEntity through
 * ParseItem. Each finished card gets location ids from a matching stored card or from the device
 * address, then all cards are added through the card proxy and their ids replace the DOC's card
 * list for this MAC. A Fault reply only records the fault and marks the task result as Error.
 */
using BelsaRix.AcsServer.Control;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;
using BelsaRix.Modules.Map;
using BelsaRix.Utils;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelsaRix.AcsServer.Task.Card
{
    /// <summary>
    /// Reads the device's whole Access tree and writes the cards found there into the database and
    /// into the device's DOC card list.
    /// </summary>
    public class SyncCardFromEgs : AcsProcessTask
    {
        /// <summary>
        /// In CWMP a parameter name ending in a dot is a partial path, so requesting this name asks
        /// the device for every parameter beneath Access in a single reply.
        /// </summary>
        private const string CARD_PREF_CMD = "InternetGatewayDevice.X_VENDOR_SPECIFIC.DoorPhone.Access.";

        public string Mac { get; set; }

        /// <summary>
        /// The card proxies are bound to the owner id looked up from the MAC in the constructor;
        /// the DOC proxy is built without one.
        /// </summary>
        private GenCardProxy _cardProxy = null;
        private DOCProxy _docProxy = null;
        private CardRelProxy _cardRelProxy = null;

        public SyncCardFromEgs(string mac) : base(mac)
        {
            this.Mac = mac;
            this.Action = "HM_ACT_CARD_SYNC";
            this.TaskMethod = "SyncCardFromEgs";
            TaskActionList.AddLast(SyncCardTask);

            string ownerId = BelsaRix.Utils.DeviceUtil.GetOwnerIdByMac(mac);
            _cardProxy = new GenCardProxy(ownerId);
            _cardRelProxy = new CardRelProxy(ownerId);
            _docProxy = new DOCProxy();
        }

        public override void StartTask()
        {
            // Returning before base.StartTask means the queued SyncCardTask is not started by this
            // call.
            if(!DeviceIsEgs())
            {
                this.TaskFinish();
                return;
            }

            // Only the MAC is recorded as a status parameter, since this task works on one device
            // and all of its cards.
            this.TaskStatusParameters.Add("macs", new List<string> { this.Mac });

            base.StartTask();
        }

        /// <summary>
        /// Builds the single request of this task; the card data is handled later, when the
        /// matching response reaches RevAndConfirmMethod.
        /// </summary>
        private void SyncCardTask()
        {
            SubTask subTask = new SubTask(Mac);

            GetParameterValues getPvs = new GetParameterValues();
            getPvs.ParameterNames = new List<string>() { CARD_PREF_CMD };
            subTask.AddConfirmMehtod(getPvs);
            this.AddSubTask(subTask);
        }

        public override void TaskFinish()
        {
            base.TaskFinish();
        }

        public override void AddMethod2Control(AbstractMethod method)
        {
            base.AddMethod2Control(method);

            // Unlike the removal task there is no once-only flag, so every method added here sends
            // a connection request, synchronously on the calling thread.
            AcsUtil.NotifyCpe(Mac, this.GetParentUsername());
        }

        private void ParseGetParamValuesRespMethod(GetParameterValuesResponse getParamValsResp)
        {
            List<GenCardEntity> modifyCards = new List<GenCardEntity>();
            // With a null or empty parameter list no cards are built, and the final else branch
            // clears the DOC card list.
            if (getParamValsResp.M_ParameterList.ParameterValueList != null && getParamValsResp.M_ParameterList.ParameterValueList.Count > 0)
            {
                GenCardEntity modifyCard = null;

                // The "-1" start name matches no real entry, so the first parameter always opens a
                // new card.
                string lastItemName = CARD_PREF_CMD + "-1";
                // The device address is fetched once, and this same list instance becomes the
                // default LocationIds of every new card.
                DeviceBinder devBind = new DeviceBinder(OwnerId);

                LinkedList<string> devAddress = devBind.GetDeviceAddress(Mac);

                foreach (ParameterValueStruct pvs in getParamValsResp.M_ParameterList.ParameterValueList)
                {
                    // Parameters are expected grouped per entry; a name under the current entry
                    // prefix adds a field to the current card.
                    if (pvs.Name.Contains(lastItemName + "."))
                    {
                        // This branch cannot be the first pass, because the start prefix matches
                        // nothing, so modifyCard is never null here.
                        this.ParseItem(pvs, modifyCard);
                    }
                    else
                    {
                        // Any other name begins a new entry, e.g. "...Access.4.ID" sets the prefix
                        // to "...Access.4" after the previous card is saved.
                        lastItemName = pvs.Name.Substring(0, pvs.Name.LastIndexOf("."));

                        // The card built from the previous entry is finished and stored only when
                        // a parameter of a new entry appears; on the first pass modifyCard is
                        // still null.
                        if (modifyCard != null)
                        {
                            GenCardEntity theExistCard = null;
                            // A new card defaults to the device address; an existing card with
                            // locations, found by card id or else by name, keeps its own.
                            modifyCard.LocationIds = devAddress;
                            // A card id lookup takes precedence, so a card with a non-blank id is
                            // never matched by name even if the id lookup finds nothing.
                            if (modifyCard.CardId != null && modifyCard.CardId.Trim().Length > 0)
                            {
                                theExistCard = _cardProxy.GetCardByCardId(modifyCard.CardId);

                                if (theExistCard != null && theExistCard.LocationIds != null && theExistCard.LocationIds.Count > 0)
                                {
                                    modifyCard.LocationIds = theExistCard.LocationIds;
                                }
                            }
                            else if (modifyCard.Name != null && modifyCard.Name.Trim().Length > 0)
                            {
                                theExistCard = _cardProxy.GetCardByName(modifyCard.Name);
                                if (theExistCard != null && theExistCard.LocationIds != null && theExistCard.LocationIds.Count > 0)
                                {
                                    modifyCard.LocationIds = theExistCard.LocationIds;
                                }
                            }

                            modifyCards.Add(modifyCard);
                        }


                        modifyCard = null;
                        // The parameter that opened the new entry is parsed into the fresh card at
                        // once, so that entry's first field is kept.
                        modifyCard = new GenCardEntity();
                        modifyCard.OwnerId = this.OwnerId;
                        this.ParseItem(pvs, modifyCard);
                    }
                }

                // The last card is saved here because no later parameter triggers the save inside
                // the loop.
                if (modifyCard != null)
                {
                    // This repeats the location rules of the loop for the final card, so any
                    // change to those rules must be made in both places.
                    GenCardEntity theExistCard = null;
                    modifyCard.LocationIds = devAddress;
                    if (modifyCard.CardId != null && modifyCard.CardId.Trim().Length > 0)
                    {
                        theExistCard = _cardProxy.GetCardByCardId(modifyCard.CardId);

                        if (theExistCard != null && theExistCard.LocationIds != null && theExistCard.LocationIds.Count > 0)
                        {
                            modifyCard.LocationIds = theExistCard.LocationIds;
                        }
                    }
                    else if (modifyCard.Name != null && modifyCard.Name.Trim().Length > 0)
                    {
                        theExistCard = _cardProxy.GetCardByName(modifyCard.Name);
                        if (theExistCard != null && theExistCard.LocationIds != null && theExistCard.LocationIds.Count > 0)
                        {
                            modifyCard.LocationIds = theExistCard.LocationIds;
                        }
                    }


                    modifyCards.Add(modifyCard);
                }
            }

            // The DOC is read before the branch because both paths need it, either to replace or
            // clear its list or to decide whether a new DOC is created.
            DOCEntity modifyDoc = _docProxy.GetDOCByMac(this.Mac, true);

            if (modifyCards.Count > 0)
            {
                // Every parsed card is passed to AddCards, including cards matched to stored ones;
                // the match is used only for their locations.
                _cardProxy.AddCards(modifyCards);

                List<string> genCardList = new List<string>();
                foreach (GenCardEntity card in modifyCards)
                {
                    // Ids are read from the entities after AddCards, in the order the device
                    // returned the entries.
                    genCardList.Add(card.Id.ToString());
                }

                if (modifyDoc != null)
                {
                    
                    // The DOC card list is replaced, not merged, so cards gone from the device
                    // drop out of it.
                    modifyDoc.GenCardIdList = null;
                    modifyDoc.GenCardIdList = genCardList;
                    _docProxy.UpdateDOCs(new List<DOCEntity>() { modifyDoc });
                }
                else
                {
                    // With no DOC for this MAC yet, a new one is created holding only the synced
                    // card ids, stamped with the server time.
                    modifyDoc = new DOCEntity();
                    modifyDoc.OwnerId = this.OwnerId;
                    modifyDoc.Mac = this.Mac;
                    modifyDoc.GenCardIdList = genCardList;
                    modifyDoc.CreateTime = TimeUtil.CurrentTime;

                    _docProxy.AddDOCs(new List<DOCEntity>() { modifyDoc });
                }
            }
            else
            {
                // An empty device list clears the DOC card list rather than leaving old ids
                // behind.
                if (modifyDoc != null)
                {
                    modifyDoc.GenCardIdList = null;
                    _docProxy.UpdateDOCs(new List<DOCEntity>() { modifyDoc });
                }
            }

        }

        /// <summary>
        /// Sets one field of the card from one parameter; every value is cast to string, including
        /// those parsed as numbers.
        /// </summary>
        private void ParseItem(ParameterValueStruct paramValStruct, GenCardEntity card)
        {
            // Only the last path segment selects the field, e.g. "...Access.2.Name" gives "Name".
            string paramName = paramValStruct.Name.Substring(paramValStruct.Name.LastIndexOf(".") + 1);
            switch (paramName)
            {
                case "ID":
                    {
                        // CardIdx is not sent by the device; it is copied from the stored card
                        // relation for this card id, and stays unset when none exists.
                        card.CardId = (string)paramValStruct.Value;
                        CardRelEntity rel = this._cardRelProxy.GetCardRelByCardId(card.CardId);
                        if (rel != null)
                            card.CardIdx = rel.CardIdx;
                        break;
                    }
                case "Name":
                    {
                        card.Name = (string)paramValStruct.Value;
                        break;
                    }
                case "CardState":
                    {
                        // An empty or non-numeric value leaves the field unset, and so does each
                        // numeric field below.
                        int cardState;
                        if (int.TryParse((string)paramValStruct.Value, out cardState))
                            card.CardStatus = cardState;
                        break;
                    }
                case "Department":
                    {
                        card.Department = (string)paramValStruct.Value;
                        break;
                    }
                case "Position":
                    {
                        card.Position = (string)paramValStruct.Value;
                        break;
                    }
                case "Type":
                    {
                        int cardType;
                        // For example a Type value of "2" sets Type to 2, while "" or "x" leaves
                        // the earlier value.
                        if (int.TryParse((string)paramValStruct.Value, out cardType))
                            card.Type = cardType;
                        break;
                    }
                case "Location":
                    {
                        card.Location = (string)paramValStruct.Value;
                        break;
                    }
                case "Number":
                    {
                        card.Number = (string)paramValStruct.Value;
                        break;
                    }
                case "FwdNumber":
                    {
                        card.FwdNumber = (string)paramValStruct.Value;
                        break;
                    }
                case "AccessCode":
                    {
                        card.AccessCode = (string)paramValStruct.Value;
                        break;
                    }
                case "DoubleAuth":
                    {
                        int doubleAuth;
                        if (int.TryParse((string)paramValStruct.Value, out doubleAuth))
                            card.DoubleAuth = doubleAuth;
                        break;
                    }
                case "Profile":
                    {
                        int profile;
                        if (int.TryParse((string)paramValStruct.Value, out profile))
                            card.Profile = profile;
                        break;
                    }
                case "IssueTime":
                    {
                        // The device issue time is not parsed; the card gets the server's current
                        // time instead.
                        card.CreateTime = TimeUtil.CurrentTime;
                        break;
                    }
                // Field names not listed here are ignored, so extra device parameters add nothing
                // to the card.
                default:
                    {
                        break;
                    }
            }

        }

        /// <summary>
        /// Unlike the removal task, a fault here also sets TaskResult to Error, and the sync is not
        /// retried.
        /// </summary>
        public void ParseFault(Fault faultMethod)
        {
            this.FaultCode = faultMethod.FaultStt.FaultCode;
            this.FaultString = faultMethod.FaultStt.FaultString;
            this.TaskResult = "Error";
        }

        /// <summary>
        /// Each reply is handled by its parser first and only then passed to the base class, so the
        /// database and DOC updates finish before the base confirmation logic runs.
        /// </summary>
        public override void RevAndConfirmMethod(AbstractMethod method)
        {
            if (method is GetParameterValuesResponse)
            {
                ParseGetParamValuesRespMethod((GetParameterValuesResponse)method);
            }
            else if (method is Fault)
            {
                ParseFault((Fault)method);
            }

            base.RevAndConfirmMethod(method);
        }
    }
}
