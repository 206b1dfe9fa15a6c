/*
 * Sends templated SMS through the qcloudsms SDK on behalf of one user. The constructor finds that
 * user's entry in the stored config list, builds the sender and selects the first template;
 * SendMessage and SendMassMessage then reuse that state. If no entry matches, the sender stays
 * null and every send returns false.
 */
using qcloudsms_csharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BelsaRix.Modules.Sms.Tencent
{
    public class TencentSmsProvider: AbstractProvider
    {
        private SmsSingleSender _ssender = null;
        private TencentConfig _tencentConfig = null;
        private TencentTemplate _template = null;

        public TencentSmsProvider(string userId) : base(userId)
        {
            PrepareConfig();
        }

        public override bool SendMessage(string mobile, string content)
        {
            return SendMassMessage(new List<string> { mobile }, content);
        }

        public override bool SendMassMessage(List<string> mobiles, string content)
        {
            if (_ssender == null || mobiles == null || mobiles.Count == 0) return false;
            try
            {
                // Content is a comma-separated list of template parameters, so "1234,5" becomes
                // ["1234", "5"].
                string[] contentArray = content.Split(',');
                bool allSent = true;
                foreach (var mobile in mobiles)
                {
                    // Each number is sent separately with country code 86. A null result or a
                    // nonzero result code marks the batch as failed, but the remaining numbers are
                    // still sent.
                    var result = _ssender.sendWithParam("86", mobile, _template.TemplateId, contentArray, _tencentConfig.SignName, "", "");
                    if (result == null || result.result != 0) allSent = false;
                }
                if (allSent) return true;
            }
            catch { }
            return false;
        }

        public bool SetTemplate(TencentTemplate template)
        {
            // Rejects a template with id 0 or no parameter string, leaving the current template
            // unchanged.
            if (template != null && template.TemplateId != 0 && template.TemplateParam != null)
            {
                _template = template;
                return true;
            }
            else return false;
        }

        public List<TencentTemplate> GetTemplate()
        {
            if (_tencentConfig != null)
                return _tencentConfig.TencentTemplateList;
            return null;
        }

        private void PrepareConfig()
        {
            TencentConfig cfg = new TencentConfig();
            var cfgList = SmsConfigList.Read(cfg.ConfigFile);
            var config = cfgList.Where(x => x.UserID == UserId)?.FirstOrDefault();
            if (config != null)
            {
                _tencentConfig = new TencentConfig().ConfigHandler(config.Condition) as TencentConfig;
                _ssender = new SmsSingleSender(_tencentConfig.SdkAppId, _tencentConfig.SdkAppKey);
                // When the template list is null or empty, SetTemplate receives null, returns
                // false, and no template is set.
                SetTemplate(GetTemplate()?.FirstOrDefault());
            }
        }
    }
}
