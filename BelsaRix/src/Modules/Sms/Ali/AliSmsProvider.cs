/*
 * Sends SMS messages through the Aliyun Dysmsapi SDK on behalf of one admin user. The constructor
 * calls PrepareConfig, which finds that user's entry in the SMS config file, builds the ACS client
 * and picks the first configured template; if no entry matches, the client and template stay null
 * and every send returns false. SendMessage wraps one number into a list for SendMassMessage,
 * which joins the numbers, fills the template parameters through GetSmsRequestParam and reports
 * success only when the service answers with code OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Mvc;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Http;
using Aliyun.Acs.Core.Profile;
using Aliyun.Acs.Dysmsapi.Model.V20170525;

namespace BelsaRix.Modules.Sms.Ali
{
    public class AliSmsProvider : AbstractProvider
    {
        #region 常量定义

        private const string PRODUCT = "Dysmsapi";  //短信SMS的产品名称
        private const string DOMAIN = "dysmsapi.aliyuncs.com";  //短信SMS的产品域名
        /// <summary>
        /// The same value serves as both region ID and endpoint name when the endpoint is
        /// registered in PrepareConfig.
        /// </summary>
        private const string REGION_ID_FOR_POP = "cn-hangzhou";  //暂时不支持多region

        #endregion

        #region 成员变量

        private AliConfig _aliConfig = null;  //阿里配置类
        private IAcsClient _acsClient = null; //阿里云客户端

        private AliTemplate _template = null; //短信模板

        #endregion

        /// <summary>
        /// 初始化阿里云短信发送提供者类
        /// </summary>
        /// <param name="userId">管理员ID</param>
        public AliSmsProvider(string userId) : base(userId)
        {
            PrepareConfig();  //准备配置
        }

        /// <summary>
        /// 重写发送短信方法
        /// </summary>
        /// <param name="mobile">手机号码</param>
        /// <param name="content">消息内容</param>
        /// <returns>是否发送成功</returns>
        public override bool SendMessage(string mobile, string content)
        {
            return SendMassMessage(new List<string>() { mobile }, content);
        }

        /// <summary>
        /// 重写发送消息方法
        /// </summary>
        /// <param name="mobiles">手机号列表</param>
        /// <param name="content">消息内容</param>
        /// <returns>是否发送成功</returns>
        public override bool SendMassMessage(List<string> mobiles, string content)
        {
            // This guard covers an unconfigured provider, since PrepareConfig leaves _acsClient or
            // _template null when no matching config or usable template exists.
            if (_acsClient == null || mobiles == null || mobiles.Count <= 0 || _template == null)
                return false;
            var request = new SendSmsRequest(); //组装请求对象

            try
            {
                StringBuilder mobileStr = new StringBuilder();
                mobiles.ForEach(x => mobileStr.Append(x + ","));

                // Numbers are sent as one comma-separated string with the loop's trailing comma
                // removed, so ["A", "B"] becomes "A,B"; the list is non-empty here, so the builder
                // always holds at least one comma.
                request.PhoneNumbers = mobileStr.ToString().Remove(mobileStr.Length - 1); ;
                request.SignName = _aliConfig.SignName;
                request.TemplateCode = _template.TemplateCode;
                
                // content is split on commas into template values; when its part count does not
                // match the placeholders this is null.
                request.TemplateParam = GetSmsRequestParam(_template.TemplateParam, content);

                //请求服务
                SendSmsResponse response = _acsClient.GetAcsResponse(request);
                if (response != null && response.Code == "OK")
                    return true;
            }
            catch { }
            return false; //到这里说明失败了
        }

        /// <summary>
        /// 设置短信模板
        /// </summary>
        /// <param name="template">短信模板类</param>
        /// <returns>是否设置成功</returns>
        public bool SetTemplate(AliTemplate template)
        {
            if (template == null || template.TemplateCode == null || template.TemplateParam == null)
                return false;
            _template = template;
            return true;
        }

        /// <summary>
        /// 获取短信模板
        /// </summary>
        /// <returns>模板列表</returns>
        public List<AliTemplate> GetTemplate()
        {
            return _aliConfig?.AliTemplateList;
        }

        /// <summary>
        /// 获取API请求参数字符串
        /// 由模板 + 消息 -> 构造
        /// </summary>
        /// <param name="templateParam">模板参数</param>
        /// <param name="message">消息内容,逗号分隔</param>
        /// <returns>字符串</returns>
        public string GetSmsRequestParam(string templateParam, string message)
        {
            if (templateParam == null || templateParam == string.Empty || message == null || message == string.Empty)
                return null;
            //解析模板参数
            string pattern = @"\${[a-z]+}";  //欲匹配模式
            Regex rgo = new Regex(pattern);  //正则表达式  

            MatchCollection matchCollection = rgo.Matches(templateParam);  //获取模板参数相关参数
            List<string> paramKeys = new List<string>(); //参数准备
            foreach (Match match in matchCollection)
            {
                // Strips the ${ and } markers, so "${code}" yields the key "code"; only lowercase
                // letters match the pattern, and keys keep their order in the template, repeated
                // placeholders included.
                paramKeys.Add(match.Value.Trim().Replace("${", "").Replace('}',' ').Trim());
            }
            //解析消息
            string[] paramValues = message.Split(',');
            // Values pair with keys by position: keys code,name and message "1234,Tom" give
            // {"code":"1234","name":"Tom"}, while a message with more or fewer parts than keys
            // gives null.
            if (paramValues.Length != paramKeys.Count)
                return null;
            //拼接到模板参数上去
            string templateParamInRequest = null;
            for (int i = 0; i < paramValues.Length; i++)
            {
                templateParamInRequest += "\"" + paramKeys[i] + "\":\"" + paramValues[i] + "\",";
            }
            return "{" + templateParamInRequest.Remove(templateParamInRequest.Length - 1) + "}";
        }
        
        /// <summary>
        /// 私有方法：准备阿里云客户端
        /// </summary>
        private void PrepareConfig()
        {
            AliConfig tempConfig = new AliConfig();
            //读取现有配置
            var configs = SmsConfigList.Read(tempConfig.ConfigFile);
            // UserId comes from the base constructor; the first config entry for that user wins
            // and later entries for the same user are ignored.
            var config = configs.Where(x => x.UserID == UserId)?.FirstOrDefault();
            if (config != null)
            {
                // The entry's Condition becomes the AliConfig that supplies the access key pair,
                // sign name and template list used below.
                _aliConfig = (AliConfig)(new AliConfig().ConfigHandler(config.Condition));
                IClientProfile profile = DefaultProfile.GetProfile(REGION_ID_FOR_POP, _aliConfig.AccessKeyId, _aliConfig.AccessKeySecret);
                DefaultProfile.AddEndpoint(REGION_ID_FOR_POP, REGION_ID_FOR_POP, PRODUCT, DOMAIN);
                // After the client is built, only the first configured template is applied; if the
                // list is null or empty, SetTemplate rejects the null and _template stays null.
                _acsClient = new DefaultAcsClient(profile);

                //准备模板
                SetTemplate(GetTemplate()?.FirstOrDefault());
            }
        }
    }
}
