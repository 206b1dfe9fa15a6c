// Stand-in for LumiSoft.Net's multi-value header collection: the values of all headers of one
// name (e.g. every Contact), in message order.
using System.Collections.Generic;

namespace LumiSoft.Net.SIP.Message
{
    public class SIP_MVGroupHFCollection<T> where T : class
    {
        private readonly List<T> _values;

        internal SIP_MVGroupHFCollection(List<T> values)
        {
            _values = values;
        }

        /// <summary>
        /// The first value in the message, or null when there is none.
        /// </summary>
        public T GetTopMostValue()
        {
            return _values.Count > 0 ? _values[0] : null;
        }
    }
}
