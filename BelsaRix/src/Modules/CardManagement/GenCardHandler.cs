/*
 * Imports general cards from an uploaded spreadsheet with the same flow as the admin import: read
 * the sheet rows, open a transaction counted from the base Count plus the stored cards, parse rows
 * into cards, drop conflicts, store the valid cards and dispatch them. A single chunk of up to 100
 * rows is parsed inline and larger imports on a thread pool worker. Owner and LocationIds are
 * copied onto each card, so they should be set before Handle.
 */
using BelsaRix.Controllers;
using BelsaRix.Modules.Common;
using MiraLin.Entity.Card;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace BelsaRix.Modules.CardManagement
{
    /// <summary>
    /// GenCardHandler
    /// </summary>
    public class GenCardHandler : ImportHandler
    {
        public const string GEN_CARD_SHEET = "GenCardTemp";
        private GenCardProxy _genCardProxy = null;

        #region Property
        public string Owner { get; set; }

        public LinkedList<string> LocationIds { get; set; }
        #endregion
        public GenCardHandler(string ownerId) : base(ownerId)
        {
            _genCardProxy = new GenCardProxy(this.OwnerId);
        }

        public override void Handle(string file)
        {
            base.Handle(file);
            if (file == null || file.Trim().Length == 0)
                return;

            List<List<DataRow>> dataRowList = this.Split(file, GEN_CARD_SHEET, true);
            if (dataRowList != null && dataRowList.Count > 0)
            {
                var existedCardList = _genCardProxy.GetCards();

                string tranId = this.AddTransaction(this.Count + (existedCardList != null ? existedCardList.Count : 0), HdlDataType.GEN_CARD);

                if (dataRowList.Count == 1 && dataRowList[0].Count <= 100)
                {
                    // On the inline path an exception reaches the caller of Handle before the file
                    // is deleted.
                    this.ParseGenCard(dataRowList[0], existedCardList, tranId);
                }
                else
                {
                    var dataRows = new List<DataRow>();
                    foreach (var rowList in dataRowList)
                    {
                        dataRows.AddRange(rowList);
                    }

                    ThreadPool.QueueUserWorkItem((t) =>
                    {
                        // Any exception ends the background import with no report; steps it had
                        // not reached, such as the transaction update, storing and dispatch, do
                        // not happen.
                        try
                        {
                            this.ParseGenCard(dataRows, existedCardList, tranId);
                        }
                        catch (Exception)
                        {
                        }
                    });
                }
            }

            // Runs once the rows are in memory, so the worker does not need the file.
            File.Delete(file);
        }

        private void ParseGenCard(List<DataRow> dataRows, List<GenCardEntity> existedCardList, string tranId)
        {
            if (dataRows == null)
                return;

            List<GenCardEntity> cardList = new List<GenCardEntity>();
            foreach (var dr in dataRows)
            {
                GenCardEntity card = new GenCardEntity();
                card.OwnerId = this.OwnerId;
                card.LocationIds = this.LocationIds;
                // Columns are read by position, 0 for CardId through 11 for status, in a layout
                // different from the admin sheet.
                card.CardId = dr[0].ToString();
                card.Name = dr[1].ToString();
                card.Department = dr[2].ToString();
                card.Position = dr[3].ToString();
                card.Location = dr[4].ToString();
                card.Number = dr[5].ToString();
                card.FwdNumber = dr[6].ToString();
                card.AccessCode = dr[7].ToString();
                // A blank cell gives 0. Any other non-numeric text makes int.Parse throw, which
                // aborts the rest of the import. On the thread pool path, that exception is
                // caught so that it does not end the process.
                card.DoubleAuth = dr[8].ToString() == string.Empty ? 0 : int.Parse(dr[8].ToString());
                // Profile and Type follow the DoubleAuth rule: "2" gives 2 and a blank cell gives
                // 0.
                card.Profile = dr[9].ToString() == string.Empty ? 0 : int.Parse(dr[9].ToString());
                card.Type = dr[10].ToString() == string.Empty ? 0 : int.Parse(dr[10].ToString());
                // Only the exact text "Enable" gives status 0; anything else gives 1.
                card.CardStatus = dr[11].ToString() == "Enable" ? 0 : 1;
                card.CreateTime = BelsaRix.Utils.TimeUtil.CurrentTime;

                cardList.Add(card);
            }

            //检测冲突
            var cardConflict = new CardConflictResolver<GenCardEntity>();
            // General cards without a CardId are matched on Number, AccessCode and Department
            // together, and the later of two duplicate rows is kept.
            cardConflict.HandleCardConflict(cardList, existedCardList);

            this.UpdateTransaction(tranId, new JavaScriptSerializer().Serialize(cardConflict.ConflictCardList));

            //添加记录
            _genCardProxy.AddCards(cardConflict.ValidCardList);

            //下发设备
            var genCardManage = new GenCardManage(this.OwnerId);
            genCardManage.DispatchCards2Egses(cardConflict.ValidCardList, this.Owner, null);
        }
    }
}
