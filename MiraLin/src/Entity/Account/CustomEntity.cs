/*
 * Defines the per-customer settings record kept in the "custom" collection and the FeatureItem
 * entries it lists. Each FeatureItem names a controller/action pair with a display name and a
 * hidden flag, and has a description that can only be set through SetDescription. CustomEntity
 * extends MongoEntity with owner, server, logo, account and FDPS connection fields, and stamps its
 * own creation time when it is constructed.
 */
using System;
using System.Collections.Generic;
using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Account
{
    public class FeatureItem
    {
       
        public string Controller { get; set; }
        public string Action { get; set; }
        public string Name { get; set; }
        public bool Hide { get; set; }

        private string _desc = null;

        public FeatureItem()
        { }

        public string IdString
        {
            get
            {
                // Joins the two parts with a slash, so Controller "Home" and Action "Index" give
                // "Home/Index". A null part adds nothing, so a null Controller with Action "Index"
                // gives "/Index".
                return Controller + "/" + Action;
            }
        }    
        public string Description
        {
            get
            {
                return _desc;
            }
        }
        public void SetDescription(string desc)
        {
            _desc = desc;
        }
    } 
    /// <summary>
    /// 定制的功能表
    /// </summary>
    public class CustomEntity :MongoEntity
    { 
        /// <summary>
        /// 客户的唯一编号
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 服务器的地址
        /// </summary>

        public string RenviraServerAddress { get; set; }
        /// <summary>
        /// 数据库记录时间
        /// </summary>
        public string CreateTime { get; set; }
        /// <summary>
        /// logo图
        /// </summary>
        public string Logo { get; set; }
        /// <summary>
        /// 登录的账户名
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// 用于选择某功能是否开放
        /// </summary>
        public List<FeatureItem> FeatureList { get; set; }

        /// <summary>
        /// fdps服务器的地址，用于接入视频流
        /// </summary>
        public string FdpsServerAddress { get; set; }

        /// <summary>
        /// FDPS服务器的用户名
        /// </summary>
        public string FdpsUserName { get; set; }

        /// <summary>
        /// FDPS服务器的密码
        /// </summary>
        public string FdpsPassWord { get; set; }

        public CustomEntity()
        {
            // Local time as fixed-width text, so every new instance records the moment it was
            // built.
            CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public string IdString
        {
            get
            {
                return this.Id.ToString();
            }
        }

        /// <summary>
        /// The collection name that CustomProxy passes to its repository.
        /// </summary>
        public static string CollectionName = "custom";
       
    }
}
