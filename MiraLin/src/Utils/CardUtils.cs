/*
 * Resolves the card references held by DOC entities and entrance log entries into card records,
 * using proxies that are all scoped to the owner id given at construction. BindDocCardInfo turns
 * each DOC's general and admin card id lists into entity lists. BindEgsLogCardInfo stamps each log
 * with the index of the card its card number belongs to.
 */
using MiraLin.Entity.Card;
using MiraLin.Entity.Device;
using MiraLin.Entity.Log;
using System.Collections.Generic;

namespace MiraLin.Utils
{
    class CardUtils
    {
        /// <summary>
        /// The proxies share the owner id from the constructor, so an instance only sees that
        /// owner's cards.
        /// </summary>
        private GenCardProxy _genCardProxy = null;
        private AdminCardProxy _adminCardProxy = null;
        private CardRelProxy _cardRelProxy = null;

        public CardUtils(string ownerId)
        {
            _genCardProxy = new GenCardProxy(ownerId);
            _adminCardProxy = new AdminCardProxy(ownerId);
            _cardRelProxy = new CardRelProxy(ownerId);
        }

        #region DOC
        /// <summary>
        /// Makes one proxy lookup per id and drops ids that have no record. The setter is called
        /// only when at least one card was found, so a DOC whose ids all fail to resolve keeps
        /// whatever list it already had. Null or empty input returns at once.
        /// </summary>
        public void BindDocCardInfo(List<DOCEntity> docList)
        {
            if (docList == null || docList.Count == 0)
                return;
            foreach (DOCEntity doc in docList)
            {
                if (doc.GenCardIdList != null && doc.GenCardIdList.Count > 0)
                {
                    List<GenCardEntity> genCardList = new List<GenCardEntity>();
                    foreach (string cardId in doc.GenCardIdList)
                    {
                        GenCardEntity cardInfo = _genCardProxy.GetGenCardById(cardId);
                        if (cardInfo != null)
                            genCardList.Add(cardInfo);
                    }
                    if (genCardList.Count > 0)
                    {
                        doc.SetGenCardList(genCardList);
                    }
                }
                if (doc.AdminCardIdList != null && doc.AdminCardIdList.Count > 0)
                {
                    List<AdminCardEntity> adminCardList = new List<AdminCardEntity>();
                    foreach (string cardId in doc.AdminCardIdList)
                    {
                        AdminCardEntity cardInfo = _adminCardProxy.GetAdminCardById(cardId);
                        if (cardInfo != null)
                            adminCardList.Add(cardInfo);
                    }
                    if (adminCardList.Count > 0)
                    {
                        doc.SetAdminCardList(adminCardList);
                    }
                }
            }
        }
        #endregion

        #region EgsLog
        /// <summary>
        /// Tries the general cards first and falls back to admin cards only when no general card
        /// matches. A log whose number matches neither is left unchanged. For example, a number
        /// found only among admin cards gets that admin card's CardIdx.
        /// </summary>
        public void BindEgsLogCardInfo(List<EgsLogEntity> egsLogList)
        {
            if (egsLogList == null || egsLogList.Count == 0)
                return;
            foreach (EgsLogEntity egsLog in egsLogList)
            {
                GenCardEntity cardInfo = _genCardProxy.GetCardByCardId(egsLog.CardNumber);
                if (cardInfo != null)
                    egsLog.SetCardIdx(cardInfo.CardIdx);
                else
                {
                    AdminCardEntity adminCard = _adminCardProxy.GetCardByCardId(egsLog.CardNumber);
                    if (adminCard != null)
                        egsLog.SetCardIdx(adminCard.CardIdx);
                }
            }
        }
        #endregion
    }
}
