/*
 * Stored record in the deviceofcard collection that ties one device MAC under an owner to lists of
 * admin and general card ids. The matching card objects are held in memory and exposed read-only.
 */
using System.Collections.Generic;

namespace MiraLin.Entity.Device
{
    /// <summary>
    /// Device Of Card
    /// </summary>
    public class DOCEntity : MongoEntity
    {
        public static string CollectionName = "deviceofcard";

        /// <summary>
        /// Both lists stay null until a caller sets them, as DOCProxy's binding does through
        /// CardUtils.
        /// </summary>
        private List<Card.AdminCardEntity> _adminCardList = null;
        private List<Card.GenCardEntity> _genCardList = null;

        public string OwnerId { get; set; }
        public string Mac { get; set; }
        public List<string> AdminCardIdList { get; set; }
        public List<string> GenCardIdList { get; set; }
        public string CreateTime { get; set; }
        public string IdString { get { return this.Id.ToString(); } }

        public void SetAdminCardList(List<Card.AdminCardEntity> cardList)
        {
            _adminCardList = cardList;
        }

        public List<Card.AdminCardEntity> AdminCardList { get { return _adminCardList; } }

        public void SetGenCardList(List<Card.GenCardEntity> cardList)
        {
            _genCardList = cardList;
        }
        public List<Card.GenCardEntity> GenCardList { get { return _genCardList; } }

    }
}
