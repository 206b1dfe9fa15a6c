/*
 * Extends MailConfig with a single recipient address, ToAddress.
 */
using System;

namespace BelsaRix.Modules.Mail
{
    public class TestMailConfig : MailConfig
    {
        public String ToAddress { set; get; }
    }
}
