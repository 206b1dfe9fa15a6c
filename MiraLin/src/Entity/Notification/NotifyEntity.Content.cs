using MongoDB.Bson;

namespace MiraLin.Entity.Notification
{
    /// <summary>
    /// The other part of NotifyEntity (NotifyEntity.cs holds the rest). The validity window and
    /// CreateTime are strings that are compared by text order.
    /// </summary>
    public partial class NotifyEntity : MongoEntity
    {
        /// <summary>
        /// 内容
        /// </summary>
        public string Content { get; set; }
    }
}
