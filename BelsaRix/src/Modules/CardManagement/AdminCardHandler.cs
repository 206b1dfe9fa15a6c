/*
 * Imports admin cards from an uploaded spreadsheet: Handle reads the rows of the admin card sheet,
 * opens a transaction, and hands the rows to ParseAdminCard, which builds card entities, drops
 * duplicates, stores the rest and pushes them to devices. Small imports run on the calling thread
 * and larger ones on a thread pool worker, so the caller may return before cards are stored. Owner
 * and LocationIds should be set before Handle, because every parsed card copies them.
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
    /// AdminCardHandler
    /// </summary>
    public class AdminCardHandler : ImportHandler
    {
        #region Field
        public const string ADMIN_CARD_SHEET = "AdminCardTemp";
        private AdminCardProxy _adminCardProxy = null;
        #endregion

        #region Property
        public string Owner { get; set; }

        public LinkedList<string> LocationIds { get; set; }
        #endregion

        public AdminCardHandler(string ownerId) : base(ownerId)
        {
            _adminCardProxy = new AdminCardProxy(ownerId);
        }

        public override void Handle(string file)
        {
            base.Handle(file);
            if (file == null || file.Trim().Length == 0)
                return;

            List<List<DataRow>> dataRowList = this.Split(file, ADMIN_CARD_SHEET, true);
            if (dataRowList != null && dataRowList.Count > 0)
            {
                var existedCardList = _adminCardProxy.GetCards();

                // The transaction total is the base Count plus the cards already stored; for
                // example a Count of 40 with 200 stored cards gives 240. The stored list is read
                // once here and reused for the conflict check.
                string tranId = this.AddTransaction(this.Count + (existedCardList != null ? existedCardList.Count: 0), HdlDataType.ADMIN_CARD);

                // Only a single chunk of at most 100 rows is parsed inline; two chunks, or one
                // chunk of 101 rows, go to the thread pool as one merged list so the duplicate
                // check sees every row together.
                if (dataRowList.Count == 1 && dataRowList[0].Count <= 100)
                {
                    this.ParseAdminCard(dataRowList[0], existedCardList, tranId);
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
                        this.ParseAdminCard(dataRows, existedCardList, tranId);
                    });
                }
            }

            // The rows are already held in memory as DataRow objects, so the file is deleted even
            // while a worker may still be parsing them.
            File.Delete(file);
        }

        private void ParseAdminCard(List<DataRow> dataRows, List<AdminCardEntity> existedCardList, string tranId)
        {
            if (dataRows == null)
                return;

            List<AdminCardEntity> cardList = new List<AdminCardEntity>();

            foreach (var dr in dataRows)
            {
                AdminCardEntity card = new AdminCardEntity();
                card.OwnerId = this.OwnerId;
                card.LocationIds = this.LocationIds;
                card.CardId = dr[0].ToString();
                card.CardIdx = dr[1].ToString();
                card.Name = dr[2].ToString();
                card.Department = dr[3].ToString();
                card.Position = dr[4].ToString();
                // Only the exact text "Enable" gives status 0; any other value, a blank cell
                // included, gives 1.
                card.CardStatus = dr[5].ToString() == "Enable" ? 0 : 1;
                card.CreateTime = BelsaRix.Utils.TimeUtil.CurrentTime;

                cardList.Add(card);
            }

            //检测重复
            var cardConflict = new CardConflictResolver<AdminCardEntity>();
            // Conflicts are resolved before anything is saved, so only ValidCardList is stored and
            // dispatched, while ConflictCardList is written to the transaction as JSON.
            cardConflict.HandleCardConflict(cardList, existedCardList);

            this.UpdateTransaction(tranId, new JavaScriptSerializer().Serialize(cardConflict.ConflictCardList));

            //添加记录
            _adminCardProxy.AddCards(cardConflict.ValidCardList);

            //下发设备
            var adminCardManage = new AdminCardManage(this.OwnerId);
            adminCardManage.DispatchCards2Egses(cardConflict.ValidCardList, this.Owner);
        }
    }

}
