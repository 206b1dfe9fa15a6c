using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace MiraLin.Entity.Provision
{
    /// <summary>
    /// Stored in the "provisiontemp" collection. OwnerId and ParentId are saved along with each
    /// template for callers to filter on.
    /// </summary>
    public class ProvisionTempEntity : MongoEntity
    {
        public static string CollectionName = "provisiontemp";

        /// <summary>
        /// 模板名
        /// </summary>
        public string TempName { get; set; }

        /// <summary>
        /// 创建人
        /// </summary>
        public string OwnerId { get; set; }

        /// <summary>
        /// 创建人父Id
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// 设备型号
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// 配置参数列表
        /// </summary>
        public LinkedList<ProvisionItem> ProvisionList { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        public string IdString
        {
            get { return Id.ToString(); }
        }

        public ProvisionTempEntity()
        {
        }
    }

    /// <summary>
    /// One parameter inside a template. The value is kept as a string, and ValueType records how it
    /// should be read.
    /// </summary>
    public class ProvisionItem
    {
        /// <summary>
        /// 参数名
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string ParameterValue { get; set; }

        /// <summary>
        /// 参数类型
        /// </summary>
        public string ValueType { get; set; }

        /// <summary>
        /// 参数是否启用
        /// </summary>
        public bool Enabled { get; set; }

        public ProvisionItem()
        {
        }
    }
}
