
/*
 * Holds one record of the "account" collection: login name and password, parent account id,
 * priority level, optional contact fields, photo, last language, agent flag and device-number
 * limit fields. The role name is not a normal read-write property: callers store it with
 * SetRoleName and read it through the read-only RoleName, so it stays null until set.
 */
namespace MiraLin.Entity.Account
{
    public class AccountEntity : MongoEntity
    {
        public const string FLAG_AGENT = "AGENT";
        /// <summary>
        /// 登录名称，不可重名
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        /// 登录密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 上级Account Id
        /// </summary>
        public string ParentId { get; set; }
        /// <summary>
        /// 自己的权限等级
        /// </summary>
        public AccountPriority Priority { get; set; }
        /// <summary>
        /// 电话号码（可选）
        /// </summary>
        public string TelePhone { get; set; }
        /// <summary>
        /// 联系地址（可选）
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// 安全邮箱（email，可选）
        /// </summary>
        public string Email { get; set; }
        /// <summary>
        /// 记录创建时间
        /// </summary>
        public string CreateTime { get; set; }
        /// <summary>
        /// 个人头像
        /// </summary>
        public string Photo { get; set; }

        public string LastLang { get; set; }

        public bool IsAgent { get; set; }
        public int MaxDeviceNumber { get; set; }
        public bool EnabledMaxDeviceNumber { get; set; }

        /// <summary>
        /// mango数据库的文档名,必须实现
        /// </summary>
        public static string CollectionName = "account";

        /// <summary>
        /// Null until SetRoleName is called; only the RoleName getter reads it.
        /// </summary>
        private string _roleName = null;
        #region Construct
        /// <summary>
        /// 构造
        /// </summary>
        public AccountEntity()
        {
        }
        #endregion
        #region Properties

        /// <summary>
        /// Text form of the Id from the MongoEntity base class, so callers can pass the id around
        /// as a plain string.
        /// </summary>
        public string IdString
        {
            get
            {
                return Id.ToString();
            }
        }

        public void SetRoleName(string roleName)
        {
            _roleName = roleName;
        }

        public string RoleName
        {
            get
            {
                return _roleName;
            }
        }
        #endregion
    }
}
