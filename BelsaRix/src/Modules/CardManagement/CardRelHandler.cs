/*
 * Imports card-to-index relations from one sheet of a spreadsheet file and applies them to stored
 * cards. Handle splits the sheet into row chunks and loads the owner's stored relations. It then
 * parses each chunk inline or on a thread-pool work item. All chunks share one list of existing
 * relations, which CardRelateAvailable locks and extends, so one index is claimed by only one row
 * across all chunks. Each accepted relation sets the index on the matching admin card, or else on
 * the general card, and then the new relations are stored.
 */
using BelsaRix.Controllers;
using BelsaRix.Modules.Common;
using BelsaRix.Utils;
using MiraLin.Entity;
using MiraLin.Entity.Card;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace BelsaRix.Modules.CardManagement
{
    public class CardRelHandler : ImportHandler
    {
        private const string CARD_REL_SHEET = "CardRelTemp";

        private CardRelProxy _cardRelProxy = null;

        public CardRelHandler(string ownerId)
            :base(ownerId)
        {
            _cardRelProxy = new CardRelProxy(OwnerId);
        }

        public override void Handle(string file)
        {
            // The base call runs before the empty-path check, so base handling happens even when
            // the path is blank.
            base.Handle(file);

            if (file == null || file.Trim().Length == 0)
                return;

            List<List<DataRow>> splitRows = Split(file, CARD_REL_SHEET, true);
            if (splitRows != null && splitRows.Count > 0)
            {
                List<CardRelEntity> cardRelList = _cardRelProxy.GetCardRels();
                // The transaction size is Count plus the number of stored relations; for example,
                // Count 40 with 10 stored relations gives 50.
                AddTransaction(Count + (cardRelList == null ? 0 : cardRelList.Count), HdlDataType.CARD_RELATE);
                if (cardRelList == null)
                    cardRelList = new List<CardRelEntity>();

                // A single chunk of at most 100 rows is parsed on this thread. Two chunks, or one
                // chunk of 101 rows, queue one work item per chunk, and all of them share
                // cardRelList.
                if (splitRows.Count == 1 && splitRows[0].Count <= 100)
                {
                    ParseCardRelates(cardRelList, splitRows[0]);
                }
                else
                {
                    foreach (List<DataRow> rows in splitRows)
                    {
                        ThreadPool.QueueUserWorkItem(delegate(object t)
                        {
                            ParseCardRelates(cardRelList, rows);
                        });
                    }
                }
            }

            // The rows are already held as DataRow objects, so deleting the file does not take
            // data away from queued work items.
            File.Delete(file);
        }

        /// <summary>
        /// Builds new relations from one chunk and stores them. A row is skipped when
        /// CardRelateAvailable rejects it, or when its card number already appeared earlier in the
        /// same chunk.
        /// </summary>
        private void ParseCardRelates(List<CardRelEntity> existCardRelList, List<DataRow> rows)
        {
            if (rows == null)
                return;

            List<CardRelEntity> cardRelList = new List<CardRelEntity>();
            foreach (DataRow row in rows)
            {
                string idx = row[0].ToString(); 
                string cardNum = row[1].ToString();
                if (!CardRelateAvailable(existCardRelList, idx, cardNum))
                    continue;
                // This duplicate check covers only the current chunk; card numbers in different
                // chunks are never compared.
                if (cardRelList.Where(x => x.CardId == cardNum).Count() != 0)
                    continue;

                CardRelEntity cardRel = new CardRelEntity();
                cardRel.CardId = cardNum;
                cardRel.CardIdx = idx;
                cardRel.CreateTime = TimeUtil.CurrentTime;
                cardRel.OwnerId = OwnerId;
                cardRelList.Add(cardRel);
            }

            if (cardRelList.Count > 0)
            {
                List<GenCardEntity> genCardList = new List<GenCardEntity>();
                List<AdminCardEntity> adminCardList = new List<AdminCardEntity>();
                AdminCardProxy adminCardProxy = new AdminCardProxy(OwnerId);
                GenCardProxy genCardProxy = new GenCardProxy(OwnerId);
                foreach (CardRelEntity cardRel in cardRelList)
                {
                    // Admin cards take precedence, and the general card is looked up only when no
                    // admin card has this number. A number that matches neither kind of card is
                    // still stored as a relation.
                    AdminCardEntity adminCard = adminCardProxy.GetCardByCardId(cardRel.CardId);
                    if (adminCard != null)
                    {
                        // A card is queued for update only when its index is unset or differs, so
                        // importing the same sheet again rewrites no cards.
                        if (adminCard.CardIdx == null || adminCard.CardIdx != cardRel.CardIdx)
                        {
                            adminCard.CardIdx = cardRel.CardIdx;
                            adminCardList.Add(adminCard);
                        }
                    }
                    else
                    {
                        GenCardEntity genCard = genCardProxy.GetCardByCardId(cardRel.CardId);
                        if (genCard != null)
                        {
                            if (genCard.CardIdx == null || genCard.CardIdx != cardRel.CardIdx)
                            {
                                genCard.CardIdx = cardRel.CardIdx;
                                genCardList.Add(genCard);
                            }
                        }
                    }
                }

                if (adminCardList.Count > 0)
                    adminCardProxy.UpdateCards(adminCardList);
                if (genCardList.Count > 0)
                    genCardProxy.UpdateCards(genCardList);

                _cardRelProxy.AddCardRels(cardRelList);
            }
        }

        /// <summary>
        /// Validates one row and reserves its index. Both values must be non-empty, the trimmed
        /// index at most 18 chars, and the trimmed card number at most 10 chars and digits only.
        /// For example, "0012345678" passes, while "12345678901" (11 chars) and "12A4" fail.
        /// </summary>
        private bool CardRelateAvailable(List<CardRelEntity> cardRelList, string cardIdx, string cardNum)
        {
            if (cardIdx == null || cardIdx.Length == 0 || cardNum == null || cardNum.Length == 0)
                return false;
            if (cardIdx.Trim().Length > 18 || cardNum.Trim().Length > 10)
                return false;
            string cardNumStr = cardNum.Trim();
            for (int i = 0; i < cardNumStr.Length; ++i)
            {
                char ch = cardNumStr[i];
                if (!"0123456789".Contains(ch))
                    return false;
            }

            // The check and the add happen under one lock, so two rows with the same index in
            // concurrent chunks cannot both pass. An index already among the stored relations also
            // fails. The added entity holds only CardIdx and is never saved; it just marks the
            // index as taken.
            lock (cardRelList)
            {
                if (cardRelList.Where(x => x.CardIdx == cardIdx).Count() != 0)
                    return false;

                cardRelList.Add(new CardRelEntity() { CardIdx = cardIdx });
            }

            return true;
        }
    }
}
