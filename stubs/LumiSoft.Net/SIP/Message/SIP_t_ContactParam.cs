// Stand-in for LumiSoft.Net's Contact header value: a name-address followed by contact parameters
// (";expires=..."). Without angle brackets the parameters belong to the header, not the URI.
namespace LumiSoft.Net.SIP.Message
{
    public class SIP_t_ContactParam
    {
        public SIP_t_ContactParam(string value)
        {
            string v = (value ?? "").Trim();
            int gt = v.IndexOf('>');
            int semi = gt >= 0 ? v.IndexOf(';', gt) : v.IndexOf(';');
            Address = new SIP_t_NameAddress(semi >= 0 ? v.Substring(0, semi) : v);
        }

        public SIP_t_NameAddress Address { get; private set; }
    }
}
