// Stand-in for LumiSoft.Net's Event header value (RFC 6665): event-type followed by parameters,
// e.g. "ua-profile;vendor=Acme;model=T2;version=1.0".
using System.Collections.Generic;

namespace LumiSoft.Net.SIP.Message
{
    public class SIP_t_Event
    {
        /// <summary>
        /// Parameters as "name" or "name=value", values as written (quotes kept).
        /// </summary>
        private readonly List<string> _parameters = new List<string>();

        public SIP_t_Event(string value)
        {
            string[] parts = (value ?? "").Split(';');
            EventType = parts[0].Trim();
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].Trim().Length > 0)
                    _parameters.Add(parts[i].Trim());
            }
        }

        /// <summary>
        /// The event type; whatever it is set to is written as is.
        /// </summary>
        public string EventType { get; set; }

        public string ToStringValue()
        {
            string value = EventType;
            foreach (string p in _parameters)
            {
                value += ";" + p;
            }
            return value;
        }
    }
}
