using System;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Builders;

namespace MiraLin.Entity.Log
{
    /// <summary>
    /// One notification setting, stored inside AlertNotifyEntity.NotifyList rather than in a
    /// collection of its own.
    /// </summary>
    public class AlertNotify
    {
        /// <summary>
        /// 是否提示
        /// </summary>
        public Boolean IsNotify { get; set; }
        /// <summary>
        /// 告警类型
        /// </summary>
        public WarnType Type { get; set; }
        /// <summary>
        /// 消息语言
        /// </summary>
        public string Lang { get; set; }
        /// <summary>
        /// 提示描述
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 构造函数1：参数为空
        /// </summary>
        public AlertNotify()
        {
        }
        /// <summary>
        /// 构造函数2：初始化成员
        /// </summary>
        /// <param name="isNotify">是否提示</param>
        /// <param name="type">告警类型</param>
        /// <param name="lang">消息语言</param>
        public AlertNotify(Boolean isNotify, WarnType type, string lang)
        {
            // Description is not set here and stays null until assigned.
            this.IsNotify = isNotify;
            this.Type = type;
            this.Lang = lang;
        }
    }
}
