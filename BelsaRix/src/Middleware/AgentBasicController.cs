using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelsaRix.Modules.Auth;
using MongoDB.Bson;

namespace BelsaRix.Middleware
{
    /// <summary>
    /// Base of the agent controllers: an agent account sees only the records of the addresses
    /// granted to it. A subclass collects those records (FetchData); this class merges, sorts and
    /// pages them the way the database proxies page a table (100 rows a page, page 0 first).
    /// </summary>
    public abstract class AgentBasicController<T>
    {
        public const int PAGE_SIZE = 100;

        /// <summary>
        /// The records of all addresses granted to the agent, filtered by condition when it is not
        /// null; null when there are none.
        /// </summary>
        protected abstract List<T> FetchData(string userId, string condition = null);

        /// <summary>
        /// Column sorted on when the request names none (newest first).
        /// </summary>
        protected virtual string DefaultOrder
        {
            get { return "CreateTime"; }
        }

        /// <summary>
        /// Address ids granted to the agent; null when none.
        /// </summary>
        protected List<string> GetLimitAgentAddresses(string userId)
        {
            return new AccountHandler().GetLimitAgentAddresses(userId);
        }

        /// <summary>
        /// Drops records listed twice (found through two addresses), sorts by the order column
        /// ("desc" descending, anything else ascending; the default column descending when none is
        /// given) and returns the requested page; total is the count of all distinct records. Null
        /// when the page is empty.
        /// </summary>
        protected List<T> ProcessData(List<T> data, int page, string order, string orderType, out long total)
        {
            total = 0;
            if (data == null || data.Count == 0)
                return null;

            List<T> records = Distinct(data);
            total = records.Count;

            bool descending = orderType == "desc";
            if (order == null || order.Trim().Length == 0)
            {
                order = DefaultOrder;
                descending = true;
            }
            PropertyInfo property = typeof(T).GetProperty(order.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property != null && property.GetIndexParameters().Length == 0)
            {
                // OrderBy is stable, so equal values keep the order they were fetched in.
                IComparer<object> comparer = new ValueComparer();
                records = descending
                    ? records.OrderByDescending(r => property.GetValue(r), comparer).ToList()
                    : records.OrderBy(r => property.GetValue(r), comparer).ToList();
            }

            if (page < 0)
                page = 0;
            List<T> pageRecords = records.Skip(page * PAGE_SIZE).Take(PAGE_SIZE).ToList();
            return pageRecords.Count > 0 ? pageRecords : null;
        }

        /// <summary>
        /// Keeps the first record of each database id; records without an id are all kept.
        /// </summary>
        private static List<T> Distinct(List<T> data)
        {
            PropertyInfo idProperty = typeof(T).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance);
            List<T> result = new List<T>();
            HashSet<object> seen = new HashSet<object>();
            foreach (T item in data)
            {
                if (item == null)
                    continue;
                object id = idProperty == null ? null : idProperty.GetValue(item);
                if (id == null || (id is ObjectId && (ObjectId)id == ObjectId.Empty) || seen.Add(id))
                    result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Orders column values as the database does: missing values first, text by ordinal
        /// comparison, numbers and other comparable values by their own order.
        /// </summary>
        private class ValueComparer : IComparer<object>
        {
            public int Compare(object x, object y)
            {
                if (x == null)
                    return y == null ? 0 : -1;
                if (y == null)
                    return 1;
                if (x is string || y is string)
                    return string.CompareOrdinal(x.ToString(), y.ToString());
                if (IsNumber(x) && IsNumber(y))
                    return Convert.ToDouble(x).CompareTo(Convert.ToDouble(y));
                if (x.GetType() == y.GetType() && x is IComparable)
                    return ((IComparable)x).CompareTo(y);
                return string.CompareOrdinal(x.ToString(), y.ToString());
            }

            private static bool IsNumber(object value)
            {
                return value is int || value is long || value is double || value is float || value is decimal
                    || value is short || value is byte || value is uint || value is ulong || value is ushort || value is sbyte;
            }
        }
    }
}
