using System;
using System.Collections.Generic;
using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Acs
{
    /// <summary>
    /// One task run on a device as reported by the management server; it is stored inside
    /// TaskStatusEntity.Status.
    /// </summary>
    public class AcsTaskStatus
    {
        /// <summary>
        /// 设备执行的任务类型（比如获取设备的参数值GetParameterValues、设置设备参数值SetParameterValues、设备重启Reboot、固件升级Download）
        /// </summary>
        public string TaskMethod { get; set; }
        /// <summary>
        /// 执行的动作
        /// </summary>
        public string Action { get; set; }
        /// <summary>
        /// ACS中设备的唯一标识码
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// FDMS中设备使用者的唯一标识码
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 该任务执行后的状态码（1为执行成功；其它为执行失败）
        /// </summary>
        public string StatusCode { get; set; }
        /// <summary>
        /// 当 StatusCode 为非 1 时，该值为对应的 ERROR 代码等
        /// </summary>
        public int FaultCode { get; set; }
        /// <summary>
        /// 当 StatusCode 为非 1 时，该值为对应的 ERROR 内容等
        /// </summary>
        public string FaultString { get; set; }
        /// <summary>
        /// 该次任务中执行设备的参数值，为 Key-Value 格式的字典
        /// </summary>
        public Dictionary<string, List<string>> Parameters { get; set; }
        /// <summary>
        /// 一次任务从开始到结束的时长，为秒
        /// </summary>
        public long LastTime { get; set; }

    }
    /// <summary>
    /// Acs数据库的进程表格式
    /// </summary>
    public class TaskStatusEntity : MongoEntity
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
        public AcsTaskStatus Status { get; set; }
        /// <summary>
        /// 进程加入时间
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// An empty constructor is kept so the document serializer can create instances.
        /// </summary>
        public TaskStatusEntity()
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
        /// Collection name used by TaskStatusProxy; renaming it points the proxy at a different
        /// collection.
        /// </summary>
        public static string CollectionName = "taskstatus";
    }
     

}
