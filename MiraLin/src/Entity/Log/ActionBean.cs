using System;
using MongoDB.Bson;

namespace MiraLin.Entity.Log
{
    /// <summary>
    /// Action的内层: 单个Action接口
    /// </summary>
    public class ActionBean
    {
        /// <summary>
        /// Action所属于的控制器
        /// </summary>
        public string Controller { get; set; }
        /// <summary>
        /// 访问的Action的名称
        /// </summary>
        public string Action { get; set; }
        /// <summary>
        /// Action访问的时间
        /// </summary>
        public string CreateTime { get; set; }
    }
}
