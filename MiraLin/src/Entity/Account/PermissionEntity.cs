/*
 * Describes one permission role in the "permission" collection: the owning account id, a role
 * name, a map from feature code to an on/off flag, and the creation time as a string. CountEnable
 * and CountDisable tally that map again on every read. CountAccount is not computed here; it
 * returns whatever number a caller last stored with SetAccountCount.
 */
using System.Collections.Generic;
using MongoDB.Bson;

namespace MiraLin.Entity.Account
{
    /// <summary>
    /// 权限对象
    /// </summary>
    public class PermissionEntity : MongoEntity
    {
        public const string FEATURE_DEV_BASIC_OP    = "F_DEV_BASIC";
        public const string FEATURE_DEV_CFG         = "F_DEV_CFG";
        public const string FEATURE_DEV_TEST        = "F_DEV_TEST";

        public const string FEATURE_PROV_TEMP       = "F_PROV_TEMP";
        public const string FEATURE_PROV_PRIV       = "F_PROV_PRIV";

        public const string FEATURE_SETTING_FAV     = "F_SET_FAV";
        public const string FEATURE_SETTING_ALERT   = "F_SET_ALERT";
        public const string FEATURE_CARD_REL        = "F_CARD_REL";
        public const string FEATURE_SETTING_DATA    = "F_SET_DATA";
        public const string FEATURE_SETTING_FILE    = "F_SET_FILE";
        public const string FEATURE_FAULT           = "F_FAULT";//故障设置
        public const string FEATURE_RULE            = "F_RULE";
        public const string FEATURE_ADDR            = "F_ADDR";
        public const string FEATURE_GROUP           = "F_GROUP";
        public const string FEATURE_ALERT           = "F_ALERT";
        public const string FEATURE_CARD_ADMIN      = "F_CARD_ADMIN";
        public const string FEATURE_CARD_USER       = "F_CARD_USER";

        public const string FEATURE_USER            = "F_USER";
        public const string FEATURE_LOG_EGS         = "F_LOG_EGS";
        public const string FEATURE_LOG             = "F_LOG";
        public const string FEATURE_ACC             = "F_ACC";
        public const string FEATURE_ROLE            = "F_ROLE";
        public const string FEATURE_NOTIFY          = "F_NOTIFY";
        public const string FEATURE_FEEDBACK        = "F_FEEDBACK";


        /// <summary>
        /// 拥有人id,必须
        /// </summary>
        public string OwnerId { get; set; }
        /// <summary>
        /// 权限角色名,必须
        /// </summary>
        public string RoleName { get; set; }
        /// <summary>
        /// 功能名
        /// </summary>
        public Dictionary<string, bool> Permissions { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public string CreateTime { get; set; }

        /// <summary>
        /// mango数据库的文档名,必须实现
        /// </summary>
        public static string CollectionName = "permission";

        /// <summary>
        /// Starts at 0 and changes only through SetAccountCount, so CountAccount reads 0 for any
        /// entity that nobody has filled in.
        /// </summary>
        private int _accCount = 0;//拥有Account数量

        #region Construct
        /// <summary>
        /// 构造
        /// </summary>
        public PermissionEntity()
        {
        }
        #endregion
        #region Properties

        /// <summary>
        /// Text form of the Id from the MongoEntity base class, for callers that handle ids as
        /// strings.
        /// </summary>
        public string IdString
        {
            get
            {
                return Id.ToString();
            }
        }

        /// <summary>
        /// Counts the true values in Permissions; keys play no part. For example, {F_USER:true,
        /// F_LOG:false, F_ACC:true} gives 2. A null map gives 0, not an exception.
        /// </summary>
        public int CountEnable
        {
            get
            {
                int count = 0;
                if(Permissions != null)
                {
                    foreach(bool enable in Permissions.Values)
                    {
                        if (enable) count++;
                    }
                } 
                return count;
            }
        }

        /// <summary>
        /// Mirror of CountEnable that counts the false values, so the example map gives 1. A null
        /// map also gives 0, so both counts add up to the map's size.
        /// </summary>
        public int CountDisable
        {
            get
            {
                int count = 0;
                if (Permissions != null)
                {
                    foreach (bool enable in Permissions.Values)
                    {
                        if (!enable) count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Lets a caller attach the number of accounts on this role after loading; the value is
        /// only held in memory on this object.
        /// </summary>
        public void SetAccountCount(int count)
        {
            _accCount = count;
        }

        public int CountAccount
        {
            get
            {
                return _accCount;
            }
        }
        #endregion
    }
}
