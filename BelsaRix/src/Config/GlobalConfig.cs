using MiraLin.Entity.Account;
using BelsaRix.Modules.I18n;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Xml.Serialization;

namespace BelsaRix.Config
{
    /// <summary>
    /// Stored as XML in GlobalConfig.xml at the application root.
    /// </summary>
    [Serializable]
    public class GlobalConfig
    {
        /// <summary>
        /// 开启最大设备数限制
        /// </summary>
        public Boolean EnableMaxDevice { get; set; }

        /// <summary>
        /// 最大设备数
        /// </summary>
        public int MaxDeviceNumber { get; set; }
        
        public GlobalConfig() {
            // The default limit is 3 devices. It is used when there is no file, and also for a
            // file that lacks this element.
            MaxDeviceNumber = 3;
        }

        public static GlobalConfig Read(string file) {
            if (File.Exists(file)) {
                using (Stream reader = File.OpenRead(file)) {
                    // A malformed file throws here. It does not fall back to the defaults.
                    return (GlobalConfig)serializer.Deserialize(reader);
                }
            }
            return new GlobalConfig();
        }

        public void Write(string file) {
            string dirName = Path.GetDirectoryName(file);
            if (!Directory.Exists(dirName)) {
                Directory.CreateDirectory(dirName);
            }
            // FileMode.Create truncates an existing file, so every save rewrites the whole config.
            using (Stream writer = File.Open(file, FileMode.Create)) {
                serializer.Serialize(writer, this);
            }
        }

        /// <summary>
        /// Read at type load. HttpRuntime.AppDomainAppPath is only set inside a hosted ASP.NET
        /// application.
        /// </summary>
        public static string GLOBAL_CONFIG_FILE = HttpRuntime.AppDomainAppPath.ToString() + "GlobalConfig.xml";
        static XmlSerializer serializer = new XmlSerializer(typeof(GlobalConfig));
    }

    /// <summary>
    /// 系统自定义界面
    /// </summary>
    public class ViewConfig
    {
        /// <summary>
        /// 自定义配置 放入这里的 
        /// </summary>
        private static string[,] DefViewCustomOption {
            // Each row is controller, action, language key and the lowest rank that sees the item.
            // The getter builds a fresh 24x4 array on every access.
            get {
                // Adding a row means raising the 24, or the index will throw.
                string[,] _defViewCustomOption = new string[24, 4];
                _defViewCustomOption[0, 0] = "Home";
                _defViewCustomOption[0, 1] = "Index";
                _defViewCustomOption[0, 2] = "MS_HOME";
                _defViewCustomOption[0, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[1, 0] = "Cpe";
                _defViewCustomOption[1, 1] = "Devices";
                _defViewCustomOption[1, 2] = "MS_DEV";
                _defViewCustomOption[1, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[2, 0] = "Provision";
                _defViewCustomOption[2, 1] = "ProvisionTemp";
                _defViewCustomOption[2, 2] = "MS_PROV";
                _defViewCustomOption[2, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[3, 0] = "Home";
                _defViewCustomOption[3, 1] = "Setting";
                _defViewCustomOption[3, 2] = "MS_SETTING";
                _defViewCustomOption[3, 3] = AccountPriority.ADVANCED_USER.ToString();

                _defViewCustomOption[4, 0] = "Setting";
                _defViewCustomOption[4, 1] = "Outreach";
                _defViewCustomOption[4, 2] = "MS_OUTREACH";
                _defViewCustomOption[4, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[5, 0] = "Setting";
                _defViewCustomOption[5, 1] = "ServiceConfigure";
                _defViewCustomOption[5, 2] = "MS_SERVICE_CFG";
                _defViewCustomOption[5, 3] = AccountPriority.SUPER_USER.ToString();
                _defViewCustomOption[6, 0] = "Setting";
                _defViewCustomOption[6, 1] = "MountManage";
                _defViewCustomOption[6, 2] = "MS_MOUNT_MNG";
                _defViewCustomOption[6, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[7, 0] = "Fault";
                _defViewCustomOption[7, 1] = "Fault";
                _defViewCustomOption[7, 2] = "MS_FAULT";
                _defViewCustomOption[7, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[8, 0] = "Model";
                _defViewCustomOption[8, 1] = "Model";
                _defViewCustomOption[8, 2] = "MS_MGMT_MODEL";
                _defViewCustomOption[8, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[9, 0] = "Upgrade";
                _defViewCustomOption[9, 1] = "Upgrade";
                _defViewCustomOption[9, 2] = "MS_MNG_UPG";
                _defViewCustomOption[9, 3] = AccountPriority.SUPER_USER.ToString();
                _defViewCustomOption[10, 0] = "Rule";
                _defViewCustomOption[10, 1] = "Rule";
                _defViewCustomOption[10, 2] = "MS_RULE";
                _defViewCustomOption[10, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[11, 0] = "Location";
                _defViewCustomOption[11, 1] = "LocationTemp";
                _defViewCustomOption[11, 2] = "MS_LOC_MGMT";
                _defViewCustomOption[11, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[12, 0] = "Location";
                _defViewCustomOption[12, 1] = "LocationDevice";
                _defViewCustomOption[12, 2] = "MS_LOC_DEV";
                _defViewCustomOption[12, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[13, 0] = "Group";
                _defViewCustomOption[13, 1] = "Group";
                _defViewCustomOption[13, 2] = "MS_GROUPS";
                _defViewCustomOption[13, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[14, 0] = "Alert";
                _defViewCustomOption[14, 1] = "Alert";
                _defViewCustomOption[14, 2] = "MS_ALERT";
                _defViewCustomOption[14, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[15, 0] = "Card";
                _defViewCustomOption[15, 1] = "AdminCard";
                _defViewCustomOption[15, 2] = "MS_CARD_ADMIN";
                _defViewCustomOption[15, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[16, 0] = "Card";
                _defViewCustomOption[16, 1] = "GenCard";
                _defViewCustomOption[16, 2] = "MS_CARD_USER";
                _defViewCustomOption[16, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[17, 0] = "User";
                _defViewCustomOption[17, 1] = "Users";
                _defViewCustomOption[17, 2] = "MS_USER_MGMT";
                _defViewCustomOption[17, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[18, 0] = "EgsLog";
                _defViewCustomOption[18, 1] = "EgsLog";
                _defViewCustomOption[18, 2] = "MS_EGSLOG";
                _defViewCustomOption[18, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[19, 0] = "Log";
                _defViewCustomOption[19, 1] = "Log";
                _defViewCustomOption[19, 2] = "MS_LOG";
                _defViewCustomOption[19, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[20, 0] = "AccMgmt";
                _defViewCustomOption[20, 1] = "AccountManagement";
                _defViewCustomOption[20, 2] = "MS_SUB_ACC_MGMT";
                _defViewCustomOption[20, 3] = AccountPriority.ADMIN.ToString();
                _defViewCustomOption[21, 0] = "RoleMgmt";
                _defViewCustomOption[21, 1] = "RoleManagement";
                _defViewCustomOption[21, 2] = "MS_ROLE_MGMT";
                _defViewCustomOption[21, 3] = AccountPriority.ADMIN.ToString();
                _defViewCustomOption[22, 0] = "Notify";
                _defViewCustomOption[22, 1] = "Notify";
                _defViewCustomOption[22, 2] = "MS_NOTIFICATION";
                _defViewCustomOption[22, 3] = AccountPriority.ADVANCED_USER.ToString();
                _defViewCustomOption[23, 0] = "Feedback";
                _defViewCustomOption[23, 1] = "Feedback";
                _defViewCustomOption[23, 2] = "MS_FEEDBACK";
                _defViewCustomOption[23, 3] = AccountPriority.ADVANCED_USER.ToString();
                return _defViewCustomOption;
            }
        }

        public static List<FeatureItem> GetDefaultCustomView(AccountPriority accountPriority) {
            List<FeatureItem> _defCustomView = new List<FeatureItem>();
            // Each DefViewCustomOption access below rebuilds the array, about five times per row.
            for (int _i = 0; _i < DefViewCustomOption.GetLength(0); _i++) {
                FeatureItem _itemEntity = new FeatureItem();
                _itemEntity.Controller = DefViewCustomOption[_i, 0];
                _itemEntity.Action = DefViewCustomOption[_i, 1];
                _itemEntity.Name = DefViewCustomOption[_i, 2];
                AccountPriority _priority;
                if (System.Enum.TryParse<AccountPriority>(DefViewCustomOption[_i, 3], out _priority)) {
                    // A higher enum value means a lower rank, so items above the caller's rank are
                    // skipped. If the rank text fails to parse, the item is shown to everyone.
                    if (accountPriority > _priority) continue; // 如果账户权限
                }
                _defCustomView.Add(_itemEntity);
            }
            return _defCustomView;
        }

        /// <summary>
        /// Adds default items missing from a non-empty list, matched on controller and action, and
        /// then sets localized descriptions. An empty or null list is left as it is, without
        /// defaults.
        /// </summary>
        public static void FillViewCustom(List<FeatureItem> itemList, AccountPriority priority) {
            if (itemList == null || itemList.Count == 0) return;
            List<FeatureItem> _defCustomView = GetDefaultCustomView(priority);
            foreach (var _itemConf in _defCustomView) {
                bool _exist = false;
                foreach (var item in itemList) {
                    if (_itemConf.Controller == item.Controller && _itemConf.Action == item.Action) {
                        _exist = true;
                        break;
                    }
                }
                if (!_exist) itemList.Add(_itemConf);
            }
            foreach (var item in itemList) {
                item.SetDescription(LangHelper.GetLangByKey(null, item.Name));
            }
        }
    }

    /// <summary>
    /// 设备分组配置
    /// </summary>
    public class GroupOption
    {
        public string ColumnName { get; set; }
        public string DisplayName { get; set; }
        public bool IsRange { get; set; }
        public bool IsSelect { get; set; }
        public List<string> Options { get; set; }
    }
}
