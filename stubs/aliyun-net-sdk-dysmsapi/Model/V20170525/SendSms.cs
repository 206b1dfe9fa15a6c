// Stand-in for the Alibaba Cloud SMS API (Dysmsapi, version 2017-05-25) SendSms call: one message
// from a template to one or more comma-separated phone numbers.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Aliyun.Acs.Core;

namespace Aliyun.Acs.Dysmsapi.Model.V20170525
{
    public class SendSmsRequest : AcsRequest<SendSmsResponse>
    {
        private static readonly Regex PhoneNumber = new Regex(@"^\+?[0-9]{5,20}$");

        public SendSmsRequest() : base("Dysmsapi", "2017-05-25", "SendSms")
        {
        }

        /// <summary>Comma-separated phone numbers.</summary>
        public string PhoneNumbers
        {
            get { return GetQueryParameter("PhoneNumbers"); }
            set { PutQueryParameter("PhoneNumbers", value); }
        }

        public string SignName
        {
            get { return GetQueryParameter("SignName"); }
            set { PutQueryParameter("SignName", value); }
        }

        public string TemplateCode
        {
            get { return GetQueryParameter("TemplateCode"); }
            set { PutQueryParameter("TemplateCode", value); }
        }

        /// <summary>JSON object of the template's variables, e.g. {"code":"1234"}; may be absent.</summary>
        public string TemplateParam
        {
            get { return GetQueryParameter("TemplateParam"); }
            set { PutQueryParameter("TemplateParam", value); }
        }

        public override KeyValuePair<string, string>? Check()
        {
            if (string.IsNullOrEmpty(PhoneNumbers))
                return Error("MissingPhoneNumbers", "PhoneNumbers is mandatory for this action.");
            if (string.IsNullOrEmpty(SignName))
                return Error("MissingSignName", "SignName is mandatory for this action.");
            if (string.IsNullOrEmpty(TemplateCode))
                return Error("MissingTemplateCode", "TemplateCode is mandatory for this action.");
            foreach (string number in PhoneNumbers.Split(','))
            {
                if (!PhoneNumber.IsMatch(number.Trim()))
                    return Error("InvalidPhoneNumbers", "Invalid phone number: " + number);
            }
            string param = TemplateParam != null ? TemplateParam.Trim() : null;
            if (param != null && !(param.StartsWith("{") && param.EndsWith("}")))
                return Error("InvalidTemplateParam", "TemplateParam must be a JSON object.");
            return null;
        }

        public override SendSmsResponse GetResponse(IDictionary<string, string> fields)
        {
            string value;
            var response = new SendSmsResponse();
            response.RequestId = fields.TryGetValue("RequestId", out value) ? value : null;
            response.Code = fields.TryGetValue("Code", out value) ? value : null;
            response.Message = fields.TryGetValue("Message", out value) ? value : null;
            response.BizId = fields.TryGetValue("BizId", out value) ? value : null;
            return response;
        }

        private static KeyValuePair<string, string>? Error(string code, string message)
        {
            return new KeyValuePair<string, string>(code, message);
        }
    }

    public class SendSmsResponse : AcsResponse
    {
        /// <summary>"OK" when the message was accepted, else an error code.</summary>
        public string Code { get; set; }

        public string Message { get; set; }

        /// <summary>Id of the accepted send (null on error).</summary>
        public string BizId { get; set; }
    }
}
