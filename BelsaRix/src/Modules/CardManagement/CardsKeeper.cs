/*
 * Takes a comma-separated card list reported for one device. It either hands the parsed cards to a
 * pending card-sync status or records in the device's DOC which cards the device holds. The
 * constructor derives the device MAC from the request id and loads the device's owner and
 * locations. Arrange reads the header into a title list, turns each data row into a general card
 * through Parse2Cards and Parse2Card, and then updates the DOC. Parse2Card relies on the title
 * list from ParseTitle, so the header must be parsed before any rows. Progress and errors are
 * reported through FollowStatus under the request id.
 */
using BelsaRix.AcsServer.Task.Card;
using BelsaRix.Controllers;
using BelsaRix.Core;
using BelsaRix.Modules.Map;
using BelsaRix.Modules.Rule;
using BelsaRix.Modules.Rule.Action;
using BelsaRix.Utils;
using MiraLin.Entity;
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Location;
using MiraLin.Entity.Rule;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace BelsaRix.Modules.CardManagement
{
    public class CardsKeeper
    {
        /// <summary>
        /// The first 12 chars of the request id are taken as the device MAC.
        /// </summary>
        private const int MAC_LEN = 12;

        private string Mac { get; set; }

        private string OwnerId { get; set; }

        private LinkedList<string> LocationIds { get; set; }

        private string _reqId = null;

        private DOCProxy _docProxy = null;

        private GenCardProxy _cardProxy = null;

        private List<string> _titleList = null;

        /// <summary>
        /// reqId must be at least 12 chars long or Substring throws. When there is no Manage
        /// instance or no device with this MAC, OwnerId and LocationIds stay null, and every parsed
        /// card carries a null owner and null locations.
        /// </summary>
        public CardsKeeper(string reqId)
        {
            _reqId = reqId;
            Mac = _reqId.Substring(0, MAC_LEN);
            DeviceEntity device = Manage.Instance?.GetDeviceByMac(Mac);
            if (device != null)
            {
                OwnerId = device.OwnerId;
                LocationIds = new DeviceBinder(OwnerId).GetDeviceAddress(Mac);
            }

            _docProxy = new DOCProxy();
            _cardProxy = new GenCardProxy(OwnerId);
        }

        /// <summary>
        /// A header needs at least two comma-separated titles. A header with a single title leaves
        /// _titleList unset, and Arrange then reports CS_ERR_FORMAT.
        /// </summary>
        private void ParseTitle(string data)
        {
            if (data == null)
                return;
            
            string[] datas = data.Split(',');
            if (datas.Length > 1)
            {
                _titleList = new List<string>();
                foreach (string str in datas)
                {
                    _titleList.Add(str);
                }
            }
        }

        public void Arrange(string data)
        {
            if (data == null || data.Length == 0)
            {
                FollowStatus.GetInstance().FinalStatusInError(_reqId, 1, "CS_EMPTY_CARDS", null);
                return;
            }
            // CR and LF are split on separately and empty entries are removed, so CRLF endings,
            // bare LF endings and blank lines never produce empty rows.
            string[] datas = data.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            List<string> dataList = datas.ToList();
            ParseTitle(dataList.FirstOrDefault());

            if (_titleList == null || _titleList.Count == 0)
            {
                FollowStatus.GetInstance().FinalStatusInError(_reqId, 1, "CS_ERR_FORMAT", null);
                return;
            }

            // Remove title
            dataList.RemoveAt(0);
            // When the text holds only the header, dataList is empty here and Parse2Cards returns
            // null, so the DOC card lists are cleared below.
            List<GenCardEntity> cardLs = Parse2Cards(dataList);

            Status stat = FollowStatus.GetInstance().GetStatus(_reqId);
            // When the request belongs to a CardSync status, the parsed cards (possibly null) are
            // attached to it and nothing is written to the DOC or card stores.
            if (stat != null && stat.Type == "CardSync")
            {
                stat.SetExData(cardLs);
            }
            else
            {
                DOCEntity doc = _docProxy.GetDOCByMac(Mac, false);
                if (cardLs != null && cardLs.Count > 0)
                {
                    // The admin and relation lookups use the owner from DeviceUtil, while the DOC
                    // and the added cards use the OwnerId resolved in the constructor.
                    string ownerId = DeviceUtil.GetOwnerIdByMac(Mac);
                    List<GenCardEntity> modifyLs = new List<GenCardEntity>();
                    List<string> adminLs = new List<string>();

                    AdminCardProxy adminCardProxy = new AdminCardProxy(ownerId);
                    CardRelProxy cardRelProxy = new CardRelProxy(ownerId);

                    // A card that matches an admin card is not added again. Any other card takes
                    // its index from a stored relation when one exists and is added as a general
                    // card.
                    foreach (GenCardEntity card in cardLs)
                    {
                        AdminCardEntity adminCard = adminCardProxy.GetCardByCardId(card.CardId);
                        if (adminCard == null)
                        {
                            CardRelEntity cardRel = cardRelProxy.GetCardRelByCardId(card.CardId);
                            if (cardRel != null)
                                card.CardIdx = cardRel.CardIdx;
                            modifyLs.Add(card);
                        }

                        if (doc != null && doc.AdminCardIdList != null)
                        {
                            // An admin card stays linked to the device only if the DOC already
                            // listed it, so a device report never adds new admin cards to its DOC.
                            if (adminCard != null && doc.AdminCardIdList.Contains(adminCard.IdString))
                                adminLs.Add(adminCard.IdString);
                        }
                    }
                    // The list returned by AddCards replaces the DOC's general card list, so the
                    // DOC reflects only this report and not earlier ones.
                    List<string> genLs = _cardProxy.AddCards(modifyLs);
                    if (doc != null)
                    {
                        doc.OwnerId = OwnerId;
                        doc.GenCardIdList = null;
                        doc.GenCardIdList = genLs;
                        doc.AdminCardIdList = adminLs;
                        _docProxy.UpdateDOCs(new List<DOCEntity> { doc });
                    }
                    else
                    {
                        // A newly created DOC gets no admin card list.
                        doc = new DOCEntity();
                        doc.OwnerId = OwnerId;
                        doc.Mac = Mac;
                        doc.GenCardIdList = genLs;
                        doc.CreateTime = TimeUtil.CurrentTime;
                        _docProxy.AddDOCs(new List<DOCEntity> { doc });//add
                    }
                }
                else
                {
                    // An empty report clears both card lists of an existing DOC; when there is no
                    // DOC, nothing is created.
                    if (doc != null)
                    {
                        doc.OwnerId = OwnerId;
                        doc.GenCardIdList = null;
                        doc.AdminCardIdList = null;
                        _docProxy.UpdateDOCs(new List<DOCEntity> { doc });
                    }
                }
            }

            // Both the CardSync path and the DOC path reach this line; only the two early returns
            // end the request in error.
            FollowStatus.GetInstance().AddFinalStatus(_reqId, "Done", null);
        }

        /// <summary>
        /// Rows that Parse2Card rejects are dropped without any error, so the result can be an
        /// empty list. Null is returned only when there are no rows at all.
        /// </summary>
        private List<GenCardEntity> Parse2Cards(List<string> data)
        {
            if (data == null || data.Count == 0)
                return null;

            List<GenCardEntity> cardLs = new List<GenCardEntity>();
            foreach (string str in data)
            {
                GenCardEntity card = Parse2Card(str);
                if (card != null)
                    cardLs.Add(card);
            }
            return cardLs;
        }

        /// <summary>
        /// The row's field count must equal the title count. Each title reads a fixed column
        /// wherever it sits in the header, so a title at column N needs at least N+1 fields, and
        /// titles must appear in column order. For example, header "Name,ID" with row "A,42" has 2
        /// fields: Name reads field 0, but ID needs 11 fields, so the row is rejected. Unrecognised
        /// titles are ignored.
        /// </summary>
        private GenCardEntity Parse2Card(string data)
        {
            if (data == null || data.Length == 0)
                return null;
            string[] datas = data.Split(',');
            if (datas == null || datas.Length != _titleList.Count)
                return null;
            GenCardEntity genCard = new GenCardEntity();
            genCard.OwnerId = OwnerId;
            genCard.LocationIds = LocationIds;
            foreach (string title in _titleList)
            {
                int intValue;
                switch (title.Trim())
                {
                    case "Name":
                        if (datas.Length <= 0)
                            return null;
                        genCard.Name = datas[0];
                        break;
                    case "Department":
                        if (datas.Length <= 1)
                            return null;
                        genCard.Department = datas[1];
                        break;
                    case "Position":
                        if (datas.Length <= 2)
                            return null;
                        genCard.Position = datas[2];
                        break;
                    case "Location":
                        if (datas.Length <= 3)
                            return null;
                        genCard.Location = datas[3];
                        break;
                    case "Number":
                        if (datas.Length <= 4)
                            return null;
                        genCard.Number = datas[4];
                        break;
                    case "Fwd Number":
                        if (datas.Length <= 5)
                            return null;
                        genCard.FwdNumber = datas[5];
                        break;
                    case "Access Code":
                        if (datas.Length <= 6)
                            return null;
                        genCard.AccessCode = datas[6];
                        break;
                    case "Double Auth":
                        // Double Auth, Profile and Type must parse as integers, or the whole row
                        // is rejected.
                        if (datas.Length <= 7 || !int.TryParse(datas[7], out intValue))
                            return null;
                        genCard.DoubleAuth = intValue;
                        break;
                    case "Profile":
                        if (datas.Length <= 8 || !int.TryParse(datas[8], out intValue))
                            return null;
                        genCard.Profile = intValue;
                        break;
                    case "Type":
                        if (datas.Length <= 9 || !int.TryParse(datas[9], out intValue))
                            return null;
                        genCard.Type = intValue;
                        break;
                    case "ID":
                        if (datas.Length <= 10)
                            return null;
                        genCard.CardId = datas[10];
                        break;
                    case "Card State":
                        if (datas.Length <= 11)
                            return null;
                        // Only the exact text "Enable" gives status 0; any other value, including
                        // "enable" or an empty field, gives 1.
                        genCard.CardStatus = (datas[11] == "Enable" ? 0 : 1);
                        break;
                    case "Issue Time":
                        if (datas.Length <= 12)
                            return null;
                        genCard.CreateTime = datas[12];
                        break;
                }
            }
            return genCard;
        }

    }
}
