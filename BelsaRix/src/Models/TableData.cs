/*
 * Wraps one page of rows of type T with total and filtered record counts and serializes them to
 * JSON, returning an empty string if serialization throws.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BelsaRix.Models
{
    public class TableData<T> where T : class, new()
    {
        public long recordsTotal { get; set; }
        public long recordsFiltered { get; set; }
        public List<T> data { get; set; }
        public string String2Json()
        {
            var json = "";
            try
            {
                var jsonSerialize = new JavaScriptSerializer();
                json = jsonSerialize.Serialize(this);
            }
            catch
            {
            }
            return json;
        }
    }
}
