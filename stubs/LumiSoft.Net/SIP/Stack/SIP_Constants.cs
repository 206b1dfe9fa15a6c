// Stand-in for LumiSoft.Net's SIP method names and response texts (the ones SolmeRo uses).
namespace LumiSoft.Net.SIP.Stack
{
    public class SIP_Methods
    {
        public const string NOTIFY = "NOTIFY";
        public const string SUBSCRIBE = "SUBSCRIBE";
    }

    public class SIP_ResponseCodes
    {
        public const string x200_Ok = "200 OK";
    }
}
