using System.Collections.Generic;

namespace BelsaRix.Modules.Sms
{
    /// <summary>
    /// An SMS provider bound to one account; it loads that account's stored settings itself.
    /// </summary>
    public abstract class AbstractProvider
    {
        protected AbstractProvider(string userId)
        {
            UserId = userId;
        }

        /// <summary>The account whose SMS settings are used.</summary>
        public string UserId { get; private set; }

        /// <summary>Sends content to one number; true when the provider accepted it.</summary>
        public abstract bool SendMessage(string mobile, string content);

        /// <summary>Sends content to several numbers; true when the provider accepted it.</summary>
        public abstract bool SendMassMessage(List<string> mobiles, string content);
    }
}
