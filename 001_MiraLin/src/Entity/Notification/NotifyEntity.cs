using MongoDB.Bson;

namespace MiraLin.Entity.Notification
{
    /// <summary>
    /// Stored in "notify". The validity window and CreateTime are strings that are compared by text
    /// order.
    /// </summary>
    public class NotifyEntity : MongoEntity
    {
        public static string CollectionName = "notify";
        /// <summary>
        /// 主题
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 接收人
        /// </summary>
        public string Audience { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// 有效时间
        /// </summary>
        public string StartValidTime { get; set; }

        /// <summary>
        /// 有效时间
        /// </summary>
        public string EndValidTime { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        public string IdString
        {
            get { return Id.ToString(); }
        }
    }
}
