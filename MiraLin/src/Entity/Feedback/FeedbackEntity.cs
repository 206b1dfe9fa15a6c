using MongoDB.Bson;

namespace MiraLin.Entity.Feedback
{
    /// <summary>
    /// Stored in "feedback". A conversation is a thread: the opening message has ParentId "root",
    /// and each reply's ParentId is the id of that opening message.
    /// </summary>
    public class FeedbackEntity : MongoEntity
    {
        public static string CollectionName = "feedback";

        /// <summary>
        /// 创建人id
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// 上级id
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// 反馈主题
        /// </summary>
        public string Topic { get; set; }

        /// <summary>
        /// 反馈内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 联系人
        /// </summary>
        public string Author { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// 是否已读
        /// </summary>
        public bool IsRead { get; set; }

        public string IdString
        {
            get { return Id.ToString(); }
        }

        public FeedbackEntity()
        {
        }
    }
}
