// Stand-in for Tencent Cloud's SMS SDK (qcloudsms_csharp): SmsSingleSender sends a templated
// message to a phone number. Nothing leaves the machine: each accepted send is appended as one
// JSON line to $SMS_STANDIN_ROOT/qcloudsms.log (default <temp>/sms-standin/qcloudsms.log; the
// writer is ../Shared/SmsOutbox.cs) and answered with result 0; a rejected one gets a non-zero
// result and errMsg and is not recorded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SmsStandIn;

namespace qcloudsms_csharp
{
    public class SmsSingleSenderResult
    {
        /// <summary>0 when the message was accepted.</summary>
        public int result;

        public string errMsg;

        /// <summary>Id of the accepted send.</summary>
        public string sid;

        public override string ToString()
        {
            return "result=" + result + " errMsg=" + errMsg + " sid=" + sid;
        }
    }

    public class SmsSingleSender
    {
        public const string OUTBOX_FILE = "qcloudsms.log";

        private static readonly Regex NationCode = new Regex(@"^[0-9]{1,4}$");
        private static readonly Regex PhoneNumber = new Regex(@"^[0-9]{5,20}$");
        private static int _sequence;

        private readonly int _appId;
        private readonly string _appKey;

        public SmsSingleSender(int appId, string appKey)
        {
            _appId = appId;
            _appKey = appKey;
        }

        /// <summary>
        /// Sends template templateId with its parameters to nationCode + phoneNumber. sign is the
        /// signature text; extend and ext are passed back by the service unchanged.
        /// </summary>
        public SmsSingleSenderResult sendWithParam(string nationCode, string phoneNumber, int templateId, string[] parameters,
            string sign, string extend, string ext)
        {
            var res = new SmsSingleSenderResult();
            string error = null;
            if (_appId <= 0 || string.IsNullOrEmpty(_appKey))
                error = "invalid sdkappid or appkey";
            else if (nationCode == null || !NationCode.IsMatch(nationCode))
                error = "invalid nation code";
            else if (phoneNumber == null || !PhoneNumber.IsMatch(phoneNumber))
                error = "invalid phone number: " + phoneNumber;
            else if (templateId <= 0)
                error = "invalid template id";
            if (error != null)
            {
                res.result = 1;
                res.errMsg = error;
                return res;
            }

            res.sid = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + Interlocked.Increment(ref _sequence);
            var sb = new StringBuilder("{");
            sb.Append("\"time\":").Append(Quote(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)));
            sb.Append(",\"sdkappid\":").Append(_appId.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"sid\":").Append(Quote(res.sid));
            sb.Append(",\"nationcode\":").Append(Quote(nationCode));
            sb.Append(",\"mobile\":").Append(Quote(phoneNumber));
            sb.Append(",\"tpl_id\":").Append(templateId.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"params\":[");
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (i > 0)
                        sb.Append(',');
                    sb.Append(parameters[i] == null ? "null" : Quote(parameters[i]));
                }
            }
            sb.Append("],\"sign\":").Append(sign == null ? "null" : Quote(sign));
            sb.Append(",\"extend\":").Append(Quote(extend ?? ""));
            sb.Append(",\"ext\":").Append(Quote(ext ?? ""));
            sb.Append("}\n");
            Outbox.Append(OUTBOX_FILE, sb.ToString());
            res.result = 0;
            res.errMsg = "OK";
            return res;
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\')
                    sb.Append('\\').Append(c);
                else if (c < 0x20)
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
