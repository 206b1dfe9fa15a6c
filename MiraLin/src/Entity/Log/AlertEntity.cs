using System;
using MongoDB.Bson;

namespace MiraLin.Entity.Log
{
    /// <summary>
    /// 消息告警表
    /// </summary>
    public class AlertEntity : MongoEntity
    {
        public static string CollectionName = "alert";

        /// <summary>
        /// 所属人员id
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// fdms节点的mac地址
        /// </summary>
        public string Mac { get; set; }
        /// <summary>
        /// 执行结果, 暂时没用
        /// </summary>
        public bool IsClear { get; set; }
        /// <summary>
        /// 消息告警类型
        /// </summary>
        public WarnType Type { get; set; }
        /// <summary>
        /// 告警级别: 信息(stat); 商机(info); 警告(warning); 严重(critical); 致命(emergency)
        /// </summary>
        public AlertLevel Level { get; set; }
        /// <summary>
        /// 执行结果描述
        /// </summary>
        public string Remark { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }
        /// <summary>
        /// 解除绑定时间
        /// </summary>
        public string UnbindTime { get; set; }

        /// <summary>
        /// CreateTime is set from local time in sortable "yyyy-MM-dd HH:mm:ss" text, and values
        /// read back from the database replace it.
        /// </summary>
        public AlertEntity()
        {
            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Hex string form of Id for callers that cannot handle an ObjectId.
        /// </summary>
        public string IdString
        {
            get
            {
                return this.Id.ToString();
            }
        }
    }
}
