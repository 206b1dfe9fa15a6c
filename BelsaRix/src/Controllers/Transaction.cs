/*
 * Holds one data import record: its id, data type, user account, rejected data, an amount and a
 * creation time. The amount and the creation time are set once in the constructor. Description and
 * CurrectCount are worked out again on every read from DataType. CurrectCount builds a new proxy
 * for the user on each read.
 */
using BelsaRix.Modules.I18n;
using MiraLin.Entity.Card;
using MiraLin.Entity.Provision;
using System;
using System.Web;

namespace BelsaRix.Controllers
{
    /// <summary>
    /// 数据导入对象，如卡片关系、管理卡等导入的对象有效性记录
    /// </summary>
    public class Transaction
    {
        /// <summary>
        /// 事物ID
        /// </summary>
        public string TId { get; set; }
        /// <summary>
        /// 上传类型
        /// </summary>
        public HdlDataType DataType { get; set; }
        /// <summary>
        /// 用户账号
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// 无效数据
        /// </summary>
        public string InvalidData { get; set; }
        /// <summary>
        /// 额度
        /// </summary>
        public long Amount { get; private set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; private set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string Description {
            get {
                // Only CARD_RELATE and PROVISION have a localized text; every other type falls
                // through to an empty string.
                switch(this.DataType) {
                    case HdlDataType.CARD_RELATE: return LangHelper.GetLangByKey(null, "HS_UPLOAD_CARD_REL", "");
                    case HdlDataType.PROVISION: return LangHelper.GetLangByKey(null, "HS_UPLOAD_PRIV_PROV", "");
                }
                return "";
            }
        }
        /// <summary>
        /// 获取当前数量
        /// </summary>
        public long CurrectCount {
            get {
                // A null, empty or whitespace-only UserId returns 0 before any proxy is created.
                if(this.UserId == null || this.UserId.Trim().Length == 0) return 0L;
                switch(this.DataType) {
                    case HdlDataType.CARD_RELATE:CardRelProxy c = new CardRelProxy(this.UserId);return c.CountCardRels();
                    case HdlDataType.GEN_CARD:GenCardProxy d = new GenCardProxy(this.UserId);return d.CountCards(null);
                    case HdlDataType.ADMIN_CARD:AdminCardProxy e = new AdminCardProxy(this.UserId);return e.CountCards(null);
                    case HdlDataType.PROVISION:ProvisionProxy f = new ProvisionProxy(this.UserId);return f.CountProvisions(null);
                }
                // Any type without a case, such as one added later, counts as 0.
                return 0L;
            }
        }
        /// <summary>
        /// Chains to the other constructor with amount 0, so CreateTime is still set.
        /// </summary>
        public Transaction() : this(0L) {}
        public Transaction(long amount) {
            this.Amount = amount;
            // Uses local time at construction.
            this.CreateTime = DateTime.Now;
        }
    }
}
