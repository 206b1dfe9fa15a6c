using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using BelsaRix.Modules.I18n;
using BelsaRix.Modules.Sms.Ali;
using BelsaRix.Modules.Sms.Tencent;
using Newtonsoft.Json;

namespace BelsaRix.Modules.Sms
{
    /// <summary>
    /// The SMS settings page's operations: one config per account and provider, kept in that
    /// provider's file. After each call ErrorMessage holds the text to show (also on success).
    /// </summary>
    public class SmsAdapter
    {
        public const string PROVIDER_ALI = "Ali";
        public const string PROVIDER_TENCENT = "Tencent";

        /// <summary>Serializes reads and writes of the config files.</summary>
        private static readonly object FileLock = new object();

        public string ErrorMessage { get; private set; }

        /// <summary>A new, empty config of the named provider (case-insensitive); null for an unknown one.</summary>
        public static ISmsConfig CreateConfig(string providerName)
        {
            if (string.Equals(providerName, PROVIDER_ALI, StringComparison.OrdinalIgnoreCase))
                return new AliConfig() { ProviderName = PROVIDER_ALI };
            if (string.Equals(providerName, PROVIDER_TENCENT, StringComparison.OrdinalIgnoreCase))
                return new TencentConfig() { ProviderName = PROVIDER_TENCENT };
            return null;
        }

        /// <summary>Provider name for logs and pages.</summary>
        public static string GetProviderTranslate(string providerName)
        {
            if (string.Equals(providerName, PROVIDER_ALI, StringComparison.OrdinalIgnoreCase))
                return "Alibaba Cloud SMS";
            if (string.Equals(providerName, PROVIDER_TENCENT, StringComparison.OrdinalIgnoreCase))
                return "Tencent Cloud SMS";
            return providerName;
        }

        /// <summary>
        /// The config posted by the settings form, owned by userId: either field "smsConfig" with
        /// JSON {"ProviderName":..,"Condition":..} or the fields "ProviderName" and "Condition"
        /// (Condition may be a JSON text or object). Null, with ErrorMessage set, when the provider
        /// is unknown or a required setting is missing.
        /// </summary>
        public ISmsConfig Parse2SmsConfig(string userId, NameValueCollection formCol)
        {
            if (userId == null || userId.Trim().Length == 0 || formCol == null)
                return Fail<ISmsConfig>("DV_MSG_LOSS_ARGS");
            ISmsConfig config = null;
            try
            {
                string json = formCol["smsConfig"];
                if (json != null && json.Trim().Length > 0)
                {
                    config = JsonConvert.DeserializeObject<ISmsConfig>(json);
                }
                else
                {
                    config = CreateConfig(formCol["ProviderName"]);
                    if (config != null)
                        config.Condition = formCol["Condition"];
                }
            }
            catch (JsonException)
            {
                return Fail<ISmsConfig>("MM_TIP_PARAM_ERR");
            }
            if (config == null)
                return Fail<ISmsConfig>("MM_TIP_PARAM_ERR");
            // The owner is the session's account, whatever the form says.
            config.UserID = userId;
            bool complete;
            try
            {
                complete = config.CheckConfig();
            }
            catch (Exception)
            {
                // Condition is not JSON of the provider's settings.
                return Fail<ISmsConfig>("MM_TIP_PARAM_ERR");
            }
            if (!complete)
                return Fail<ISmsConfig>("DV_MSG_LOSS_ARGS");
            ErrorMessage = null;
            return config;
        }

        /// <summary>Stores a new config; fails when the account already has one for this provider.</summary>
        public bool AddSmsConfig(ISmsConfig smsConfig)
        {
            if (!Valid(smsConfig))
                return Fail<bool>("DV_MSG_LOSS_ARGS");
            lock (FileLock)
            {
                SmsConfigList list = SmsConfigList.Read(smsConfig.ConfigFile);
                if (list.Any(x => x.UserID == smsConfig.UserID))
                    return Fail<bool>("DV_MSG_FAIL_OP");
                list.Add(smsConfig);
                list.Write(smsConfig.ConfigFile);
            }
            return Done();
        }

        /// <summary>Replaces the account's config for this provider; fails when it has none.</summary>
        public bool UpdateSmsConfig(ISmsConfig smsConfig)
        {
            if (!Valid(smsConfig))
                return Fail<bool>("DV_MSG_LOSS_ARGS");
            lock (FileLock)
            {
                SmsConfigList list = SmsConfigList.Read(smsConfig.ConfigFile);
                int index = IndexOf(list, smsConfig.UserID);
                if (index < 0)
                    return Fail<bool>("DV_MSG_FAIL_OP");
                list[index] = smsConfig;
                list.Write(smsConfig.ConfigFile);
            }
            return Done();
        }

        /// <summary>Removes the config of smsConfig.UserID for smsConfig's provider; false when there is none.</summary>
        public bool DeleteSmsConfig(ISmsConfig smsConfig)
        {
            if (smsConfig == null || smsConfig.UserID == null || smsConfig.ConfigFile == null)
                return Fail<bool>("DV_MSG_LOSS_ARGS");
            lock (FileLock)
            {
                SmsConfigList list = SmsConfigList.Read(smsConfig.ConfigFile);
                int index = IndexOf(list, smsConfig.UserID);
                if (index < 0)
                    return Fail<bool>("DV_MSG_FAIL_OP");
                while (index >= 0)
                {
                    list.RemoveAt(index);
                    index = IndexOf(list, smsConfig.UserID);
                }
                list.Write(smsConfig.ConfigFile);
            }
            return Done();
        }

        /// <summary>The account's configs of every provider (Ali first, then Tencent).</summary>
        public List<ISmsConfig> GetAllConfig(string userId)
        {
            var result = new List<ISmsConfig>();
            if (userId == null || userId.Trim().Length == 0)
                return result;
            lock (FileLock)
            {
                foreach (string provider in new[] { PROVIDER_ALI, PROVIDER_TENCENT })
                {
                    SmsConfigList list = SmsConfigList.Read(CreateConfig(provider).ConfigFile);
                    result.AddRange(list.Where(x => x.UserID == userId));
                }
            }
            return result;
        }

        private static bool Valid(ISmsConfig smsConfig)
        {
            return smsConfig != null && smsConfig.UserID != null && smsConfig.UserID.Trim().Length > 0
                && smsConfig.ConfigFile != null;
        }

        private static int IndexOf(SmsConfigList list, string userId)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].UserID == userId)
                    return i;
            }
            return -1;
        }

        private bool Done()
        {
            ErrorMessage = LangHelper.GetLangByKey(null, "DV_MSG_DONE_OP", "");
            return true;
        }

        private T Fail<T>(string langKey)
        {
            ErrorMessage = LangHelper.GetLangByKey(null, langKey, "");
            return default(T);
        }
    }
}
