/*
 * Splits a batch of imported cards into valid and conflicting ones. HandleCardConflict first
 * checks each card against the rest of its own batch, moving duplicates out, then checks the
 * survivors against the stored cards. IsCardConflict decides a match by CardId and, when the card
 * has no CardId, by fallback fields that differ between admin and general cards.
 */
using MiraLin.Entity;
using MiraLin.Entity.Card;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace BelsaRix.Modules.CardManagement
{
    public class CardConflictResolver<T> where T : MongoEntity
    {
        #region Property
        public List<T> ValidCardList
        {
            get;
            private set;
        }

        public List<T> ConflictCardList
        {
            get;
            private set;
        }
        #endregion

        public CardConflictResolver()
        {
            ValidCardList = new List<T>();
            ConflictCardList = new List<T>();
        }

        /// <summary>
        /// The caller's originCardList is changed: conflicts found within the batch are removed
        /// from it.
        /// </summary>
        public void HandleCardConflict(List<T> originCardList, List<T> existCardList)
        {
            if (originCardList == null || originCardList.Count == 0)
                return;

            // Iterates a copy because cards are removed as it goes; with two rows sharing CardId
            // X, the first matches the second and is removed, then the second is compared only
            // with what remains and is kept.
            foreach (var card in originCardList.ToList())
            {
                if (IsCardConflict(card, originCardList))
                {
                    ConflictCardList.Add(card);
                    originCardList.Remove(card);
                }
            }

            if(existCardList == null || existCardList.Count == 0)
            {
                // With nothing stored, ValidCardList becomes the same list object as
                // originCardList.
                ValidCardList = originCardList;
            }
            else if(originCardList.Count > 0)
            {
                foreach(var card in originCardList)
                {
                    if (IsCardConflict(card, existCardList))
                        ConflictCardList.Add(card);
                    else
                        ValidCardList.Add(card);
                }
            }
        }

        /// <summary>
        /// A null card is always a conflict and an empty comparison list never gives one. A card is
        /// skipped against itself by reference, so each blank-field rule below only fires when the
        /// list holds some other card.
        /// </summary>
        private bool IsCardConflict(T card, List<T> compareCardList)
        {
            if (card == null)
                return true;
            if (compareCardList == null || compareCardList.Count == 0)
                return false;

            foreach (var compareCard in compareCardList)
            {
                if (card == compareCard)
                    continue;

                //重复卡号检测
                if (card is AdminCardEntity)
                {
                    var originCard = card as AdminCardEntity;
                    var compareCardEx = compareCard as AdminCardEntity;

                    // Matching CardIds conflict; a blank CardId is left to the Department check
                    // below. Both cards are assumed to be the same entity type, because the cast
                    // to AdminCardEntity is not checked.
                    if (originCard.CardId != null && originCard.CardId.Trim().Length > 0 && originCard.CardId == compareCardEx.CardId)
                        return true;

                    // A card with no CardId is identified by its Department instead. An empty
                    // Department is always a conflict, and otherwise any compared card with the
                    // same Department is a conflict.
                    if (originCard.CardId == null || originCard.CardId.Trim().Length == 0)
                    {
                        if (originCard.Department == null || originCard.Department.Trim().Length == 0)
                            return true;

                        if (originCard.Department == compareCardEx.Department)
                            return true;
                    }
                }
                else
                {
                    // The non-admin branch casts both cards to GenCardEntity.
                    var originCard = card as GenCardEntity;
                    var compareCardEx = compareCard as GenCardEntity;

                    if (originCard.CardId != null && originCard.CardId.Trim().Length > 0 && originCard.CardId == compareCardEx.CardId)
                        return true;

                    if (originCard.CardId == null || originCard.CardId.Trim().Length == 0)
                    {
                        // Without a CardId, a card with blank Number, AccessCode and Department
                        // conflicts; otherwise it conflicts only when all three equal another
                        // card's, so the same Number with a different AccessCode passes.
                        if ((originCard.Number == null || originCard.Number.Trim().Length == 0) &&
                            (originCard.AccessCode == null || originCard.AccessCode.Trim().Length == 0) &&
                            (originCard.Department == null || originCard.Department.Trim().Length == 0))
                            return true;

                        if (originCard.Number == compareCardEx.Number &&
                            originCard.AccessCode == compareCardEx.AccessCode &&
                            originCard.Department == compareCardEx.Department)
                            return true;
                    }
                }
            }

            return false;
        }
    }
}
