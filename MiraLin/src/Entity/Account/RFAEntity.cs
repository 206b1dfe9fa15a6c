/*
 * Defines the record, kept in the "roleforaccount" collection, that ties an owner and a permission
 * id to a list of account ids. IdString gives the base entity's Id as text, the form that RFAProxy
 * turns back into an ObjectId in GetRFAById.
 */
using System.Collections.Generic;
using MiraLin.Data;
using MongoDB.Driver.Builders;
using MongoDB.Bson;

namespace MiraLin.Entity.Account
{
    /// <summary>
    /// 角色授权分配
    /// </summary>
    public class RFAEntity :MongoEntity
    { 
        /// <summary>
        /// 客户的唯一编号
        /// </summary>
        public string OwnerId { get; set; }
      /// <summary>
      /// 权限ID
      /// </summary>
        public string PermissionId { get; set; }
        /// <summary>
        /// 角色下的账户集合
        /// </summary>
        public List<string> AccountIds { get; set; }
        /// <summary>
        /// 数据库记录时间
        /// </summary>
        public string CreateTime { get; set; }

        public RFAEntity()
        { 
        }

        public string IdString
        {
            get
            {
                return this.Id.ToString();
            }
        }

        public static string CollectionName = "roleforaccount";

    }
}
