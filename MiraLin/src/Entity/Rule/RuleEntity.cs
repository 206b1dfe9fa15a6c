using System;
using MongoDB.Bson;

namespace MiraLin.Entity.Rule
{
    /// <summary>
    /// Stored in "rule". Times are saved twice, once as local strings and once in GMT.
    /// </summary>
    public class RuleEntity: MongoEntity
    {
        public static string CollectionName = "rule";

        /// <summary>
        /// 创建人ID
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// 规则条件
        /// </summary>
        public string Condition { get; set; }

        /// <summary>
        /// 开始执行时间(本地时间)
        /// </summary>
        public string StartTime { get; set; }

        /// <summary>
        /// 截止执行时间(本地时间)
        /// </summary>
        public string EndTime { get; set; }

        /// <summary>
        /// 开始执行时间(GMT时间)
        /// </summary>
        public string StartTimeGMT { get; set; }

        /// <summary>
        /// 截止执行时间(GMT时间)
        /// </summary>
        public string EndTimeGMT { get; set; }

        /// <summary>
        /// 规则类型
        /// </summary>
        public string RuleType { get; set; }

        /// <summary>
        /// 是否执行完成
        /// </summary>
        public bool Finished { get; set; }

        /// <summary>
        /// 执行方式
        /// </summary>
        public ExecuteMode ExecMode { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        public RuleEntity()
        {
            // CreateTime defaults to local server time in the format "yyyy-MM-dd HH:mm:ss". A
            // document that already has a stored value keeps it when loaded from the database.
            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public string IdString
        {
            get { return Id.ToString(); }
        }
    }
}
