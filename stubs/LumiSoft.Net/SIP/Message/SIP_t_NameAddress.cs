// Stand-in for LumiSoft.Net's SIP name-address value (RFC 3261 name-addr / addr-spec), as in To,
// From and Contact: ["display name"] <uri> or a bare uri.
using System;

namespace LumiSoft.Net.SIP.Message
{
    public class SIP_t_NameAddress
    {
        /// <summary>
        /// Parses the value; a value that is no absolute URI leaves Uri null (IsSipOrSipsUri is
        /// then false) instead of throwing.
        /// </summary>
        public SIP_t_NameAddress(string value)
        {
            string v = (value ?? "").Trim();
            int lt = v.IndexOf('<');
            string uri = v;
            if (lt >= 0)
            {
                int gt = v.IndexOf('>', lt);
                uri = gt > lt ? v.Substring(lt + 1, gt - lt - 1) : v.Substring(lt + 1);
                _displayName = v.Substring(0, lt).Trim().Trim('"');
            }
            try
            {
                Uri = AbsoluteUri.Parse(uri);
            }
            catch (ArgumentException)
            {
                Uri = null;
            }
        }

        private readonly string _displayName;

        public AbsoluteUri Uri { get; private set; }

        /// <summary>
        /// True for a sip: or sips: URI with a host (and a valid port if it gives one).
        /// </summary>
        public bool IsSipOrSipsUri
        {
            get
            {
                SIP_Uri sip = Uri as SIP_Uri;
                return sip != null && sip.IsValid;
            }
        }

        public string ToStringValue()
        {
            string addr = "<" + Uri + ">";
            return string.IsNullOrEmpty(_displayName) ? addr : "\"" + _displayName + "\" " + addr;
        }
    }
}
