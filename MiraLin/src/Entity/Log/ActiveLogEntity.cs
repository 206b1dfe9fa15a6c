/*
 * A MongoDB document for the activelog collection. It groups the controller actions a client
 * visited, as ActionBean entries, under that client's cookie, with start and end time strings.
 * IdString gives the inherited ObjectId Id as its 24-character hex text.
 */
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;

namespace MiraLin.Entity.Log
{
    /// <summary>
    /// 采集服务器端产生的操作日志，存储活跃时段、活跃时间中的操作接口[由ActionBean对象表示]
    /// 将单次访问的控制器\接口（含：控制器名称、接口名称、访问时间）封装为ActionBean对象
    /// 采集服务器访问根据cookie，获取客户端信息，并创建新的对象进行管理
    /// </summary>
    public class ActiveLogEntity : MongoEntity
    {
        public static string CollectionName = "activelog";
        /// <summary>
        ///客户端SessionToken
        /// </summary>
        public string Cookie { get; set; }
        /// <summary>
        /// 访问起始时间
        /// </summary>
        public string StartTime { get; set; }
        /// <summary>
        /// 访问接口的集合
        /// </summary>
        public List<ActionBean> ActionList { get; set; }
        /// <summary>
        /// 访问终止时间
        /// </summary>
        public string EndTime { get; set; }

        public string IdString
        {
            get
            {
                return Id.ToString();
            }
        }
    }
}
