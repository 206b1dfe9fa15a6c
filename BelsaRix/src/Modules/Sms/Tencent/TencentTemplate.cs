/*
 * Pairs a numeric template id, which SetTemplate requires to be nonzero, with its parameter
 * string.
 */
namespace BelsaRix.Modules.Sms.Tencent
{
    public class TencentTemplate
    {
        public int TemplateId { get; set; }
        public string TemplateParam { get; set; }
    }
}
