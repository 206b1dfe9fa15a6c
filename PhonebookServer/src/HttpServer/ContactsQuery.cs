using System.Collections.Specialized;

namespace PhonebookServer.HttpServer
{
    /// <summary>
    /// A phone's contact search: ?q=text finds contacts whose name, numbers, ring or group hold
    /// the text; ?number=N finds the (first) contact with that telephone, mobile or other number,
    /// the look-up of an incoming call.
    /// </summary>
    public class ContactsQuery
    {
        public string Condition { get; set; }

        public bool ExactSearch { get; set; }

        public ContactsQuery()
        {
        }

        public ContactsQuery(string condition, bool exactSearch)
        {
            Condition = condition;
            ExactSearch = exactSearch;
        }

        /// <summary>
        /// The query of a search request; null when it has neither q nor number.
        /// </summary>
        public static ContactsQuery Parse(NameValueCollection query)
        {
            ContactsQuery result = null;
            string number = query["number"];
            string text = query["q"];
            if (!string.IsNullOrEmpty(number))
                result = new ContactsQuery(number.Trim(), true);
            else if (!string.IsNullOrEmpty(text))
                result = new ContactsQuery(text.Trim(), false);
            return result;
        }
    }
}
