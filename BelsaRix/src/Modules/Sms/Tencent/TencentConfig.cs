using BelsaRix.Modules.FileIO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BelsaRix.Modules.Sms.Tencent
{
    /// <summary>
    /// Tencent Cloud SMS settings of one account: SDK AppID and AppKey of the SMS application, the
    /// signature text and the approved templates, kept in ServiceConfig/TencentSmsConfigs.xml.
    /// </summary>
    public class TencentConfig : ISmsConfig
    {
        private const string CONFIG_FILE = "TencentSmsConfigs.xml";

        public int SdkAppId { get; set; }
        public string SdkAppKey { get; set; }
        public string SignName { get; set; }
        public List<TencentTemplate> TencentTemplateList { get; set; }

        public TencentConfig()
        {
            FileModel fm = new FileModel(null, "ServiceConfig");
            ConfigFile = fm.CurrentDir + "//" + CONFIG_FILE;
        }

        public override ISmsConfig ConfigHandler(string condition)
        {
            // Malformed JSON yields null rather than throwing.
            try
            {
                return JsonConvert.DeserializeObject<TencentConfig>(condition);
            }
            catch { }
            return null;
        }

        public override bool CheckConfig()
        {
            if (ProviderName == null || ProviderName == string.Empty) return false;
            TencentConfig config = ConfigHandler(Condition) as TencentConfig;
            // AppID, AppKey and at least one template with an id are required; SignName may be
            // empty (the application's default signature).
            return config != null && config.SdkAppId > 0 &&
                config.SdkAppKey != null && config.SdkAppKey != string.Empty &&
                config.TencentTemplateList != null && config.TencentTemplateList.Exists(t => t != null && t.TemplateId != 0);
        }
    }
}
