/*
 * Defines the remind document stored in the MongoDB collection named by CollectionName, holding
 * owner, topic, message, validity window, level, audience and creation time, with all times kept
 * as strings. Equality is by content: two reminds are equal when audience, times, level, topic and
 * message match, whatever their Id and OwnerId.
 */
namespace Database.Entity.Remind
{
    #region using

    using MiraLin.Data;
    using MiraLin.Entity;
    using MongoDB.Bson;
    using MongoDB.Driver;

    #endregion

    public class RemindEntity : MongoEntity
    {
        /// <summary>
        /// Collection name used by RemindProxy when it creates its repository; it is a mutable
        /// static field, so changing it affects every repository created afterwards.
        /// </summary>
        public static string CollectionName = "remind";

        /// <summary>
        /// RemindProxy filters on this field when an owner id is given, while Equals ignores it.
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// 提醒主题
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// 提醒消息内容
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 有效期开始时间
        /// </summary>
        public string StartValidTime { get; set; }

        /// <summary>
        /// 有效期结束时间
        /// </summary>
        public string EndValidTime { get; set; }

        /// <summary>
        /// 消息级别：SYS 系统，USER 用户自定义
        /// </summary>
        public RemindLevel Level { get; set; }

        /// <summary>
        /// 发布的对象，All为公开，用户id为个人对象
        /// </summary>
        public string Audience { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// Id is inherited from MongoEntity; its string form is what GetRemindById and
        /// RemoveReminds accept and parse back into an ObjectId.
        /// </summary>
        public string IdString
        {
            get
            {
                return this.Id.ToString();
            }
        }

        #region overrides

        /// <summary>
        /// Compares field by field with ordinal string equality, where two nulls count as equal,
        /// and returns false at the first mismatch; because Id is not compared, a stored remind and
        /// an unsaved copy with the same content are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            var remind = obj as RemindEntity;
            if (remind == null)
            {
                return false;
            }

            if (this.Audience != remind.Audience)
            {
                return false;
            }
            if (this.CreateTime != remind.CreateTime)
            {
                return false;
            }
            if (this.StartValidTime != remind.StartValidTime)
            {
                return false;
            }
            if (this.EndValidTime != remind.EndValidTime)
            {
                return false;
            }
            if (this.Level != remind.Level)
            {
                return false;
            }
            if (this.Topic != remind.Topic)
            {
                return false;
            }
            if (this.Message != remind.Message)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }
}
