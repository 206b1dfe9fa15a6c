/*
 * Pairs a template code with its parameter string for the config's template list.
 */
namespace BelsaRix.Modules.Sms.Ali
{
    public class AliTemplate
    {
        public string TemplateCode { get; set; }
        public string TemplateParam { get; set; }
    }
}
