/*
 * A document in the alertnotify collection that pairs an owner id with that owner's list of
 * AlertNotify settings (whether to notify, for which warning type, in which language). The
 * constructor stamps CreateTime with the local time in yyyy-MM-dd HH:mm:ss form.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace MiraLin.Entity.Log
{
    public class AlertNotifyEntity : MongoEntity
    {
        public static string CollectionName = "alertnotify";

        /// <summary>
        /// 所属人员id
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 消息告警类型
        /// </summary>
        public List<AlertNotify> NotifyList { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }
        public AlertNotifyEntity()
        {
            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        
    }
}
