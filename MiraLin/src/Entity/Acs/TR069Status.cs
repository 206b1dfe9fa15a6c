using System;
using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Acs
{
    /// <summary>
    /// One remote-management request exchange for a device, stored inside TR069StatusEntity.Status.
    /// </summary>
    public class TR069Status
    {
        /// <summary>
        /// 所属设备的类型
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Device MAC address.
        /// </summary>
        public string Mac { get; set; }
        /// <summary>
        /// ACS中的唯一标识码
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// FDMS中设备使用者的唯一标识码
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 请求后的状态码
        /// </summary>
        public string StatusCode { get; set; }
        /// <summary>
        /// CPE的系统时间
        /// </summary>
        public string CreateTime { get; set; }
        /// <summary>
        /// 请求的执行时长
        /// </summary>
        public long LastTime { get; set; }
        /// <summary>
        /// 当 StatusCode 为非 1 时，该值为对应的 ERROR 代码等
        /// </summary>
        public int FaultCode { get; set; }
        /// <summary>
        /// 当 StatusCode 为非 1 时， 该值为对应的 ERROR 内容等
        /// </summary>
        public string FaultString { get; set; }
        /// <summary>
        /// 所属请求执行类型，主要分Inform，GetRpcMethods，TransferComplete，无响应
        /// </summary>
        public string Method { get; set; }
        /// <summary>
        /// 一次TR069连接请求中CPE请求ACS后的响应
        /// </summary>
        public string Action { get; set; }
    }
    /// <summary>
    /// Acs数据库的进程表格式
    /// </summary>
    public class TR069StatusEntity : MongoEntity
    {
        /// <summary>
        /// FDMS中设备使用者的唯一标识码
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// ACS中设备的唯一标识码
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 该次的任务执行状态类
        /// </summary>
        public TR069Status Status { get; set; }
        /// <summary>
        /// 进程加入时间
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// An empty constructor is kept so the document serializer can create instances.
        /// </summary>
        public TR069StatusEntity()
        {

        }
        /// <summary>
        /// Gives the ObjectId as text, for example to pass back to GetStatus or DeleteStatuses.
        /// </summary>
        public string IdString
        {
            get
            {
                return Id.ToString();
            }
        }
        /// <summary>
        /// Collection name used by TR069StatusProxy; renaming it points the proxy at a different
        /// collection.
        /// </summary>
        public static string CollectionName = "tr069status";
    }
}
