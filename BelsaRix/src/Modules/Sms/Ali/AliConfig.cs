/*
 * Holds SMS access credentials, a sign name and a template list, all read from a JSON condition
 * string. The constructor fixes the config file path, ConfigHandler parses a condition string, and
 * CheckConfig validates the inherited Condition.
 */
using BelsaRix.Modules.FileIO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BelsaRix.Modules.Sms.Ali
{
    public class AliConfig: ISmsConfig
    {
        private const string CONFIG_FILE = "AliSmsConfigs.xml";

        public string AccessKeyId { get; set; }
        public string AccessKeySecret { get; set; }
        public string SignName { get; set; }
        public List<AliTemplate> AliTemplateList { get; set; }

        public AliConfig()
        {
            FileModel fm = new FileModel(null, "ServiceConfig");
            ConfigFile = fm.CurrentDir + "//" + CONFIG_FILE;
        }

        public override ISmsConfig ConfigHandler(string condition)
        {
            try
            {
                // Any parse failure is swallowed and reported as null, so callers must null-check
                // the result.
                AliConfig ac = JsonConvert.DeserializeObject<AliConfig>(condition);
                return ac;
            }
            catch { }
            return null;
        }

        public override bool CheckConfig()
        {
            bool result = false;
            // A missing or empty provider name fails the check before Condition is parsed.
            if (ProviderName == null || ProviderName == string.Empty) return result;
            AliConfig config = JsonConvert.DeserializeObject<AliConfig>(Condition);
            // The config is valid only with a non-empty key id and secret and at least one
            // template; SignName is not checked.
            if(config.AccessKeyId != null && config.AccessKeyId != string.Empty &&
                config.AccessKeySecret != null && config.AccessKeySecret != string.Empty &&
                config.AliTemplateList != null && config.AliTemplateList.Count > 0)
            {
                result = true;
            }
            return result;
        }
    }
}
