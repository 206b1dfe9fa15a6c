// Stands in for the server's value comparison: how mongod reaches a dotted field, tests equality
// and orders BSON values. Strings compare ordinally (BsonValue.CompareTo is culture-sensitive),
// numbers across Int32/Int64/Double/Decimal128, dates, ObjectIds and booleans by value.
using System;
using System.Collections.Generic;
using MongoDB.Bson;

namespace MongoDB.Driver
{
    internal static class BsonOrder
    {
        /// <summary>The values a dotted name reaches in doc; through an array it reaches into each sub-document.</summary>
        internal static List<BsonValue> Reach(BsonDocument doc, string[] path)
        {
            var found = new List<BsonValue>();
            Reach(doc, path, 0, found);
            return found;
        }

        private static void Reach(BsonValue current, string[] path, int i, List<BsonValue> found)
        {
            if (i == path.Length) { found.Add(current); return; }
            var doc = current as BsonDocument;
            if (doc != null)
            {
                BsonValue v;
                if (doc.TryGetValue(path[i], out v)) Reach(v, path, i + 1, found);
                return;
            }
            var array = current as BsonArray;
            if (array == null) return;
            int index;
            if (int.TryParse(path[i], out index) && index >= 0 && index < array.Count) Reach(array[index], path, i + 1, found);
            foreach (var e in array)
                if (e is BsonDocument) Reach(e, path, i, found);
        }

        /// <summary>True when test holds for a reached value or, for an array value, for one of its elements.</summary>
        internal static bool Any(List<BsonValue> values, Func<BsonValue, bool> test)
        {
            foreach (var v in values)
            {
                if (test(v)) return true;
                var array = v as BsonArray;
                if (array != null)
                    foreach (var e in array)
                        if (test(e)) return true;
            }
            return false;
        }

        internal static bool IsNull(BsonValue v)
        {
            return v == null || v.IsBsonNull || v.IsBsonUndefined;
        }

        /// <summary>Rank of a value's kind in the server's sort order (null lowest).</summary>
        internal static int Kind(BsonValue v)
        {
            if (IsNull(v)) return 1;
            switch (v.BsonType)
            {
                case BsonType.MinKey: return 0;
                case BsonType.Int32: case BsonType.Int64: case BsonType.Double: case BsonType.Decimal128: return 2;
                case BsonType.String: case BsonType.Symbol: return 3;
                case BsonType.Document: return 4;
                case BsonType.Array: return 5;
                case BsonType.Binary: return 6;
                case BsonType.ObjectId: return 7;
                case BsonType.Boolean: return 8;
                case BsonType.DateTime: return 9;
                case BsonType.Timestamp: return 10;
                case BsonType.RegularExpression: return 11;
                case BsonType.MaxKey: return 13;
                default: return 12;
            }
        }

        /// <summary>Whether GT/GTE/LT/LTE may compare a with b: both numbers, strings, ObjectIds, booleans, dates or timestamps.</summary>
        internal static bool Comparable(BsonValue a, BsonValue b)
        {
            var k = Kind(a);
            return k == Kind(b) && (k == 2 || k == 3 || (k >= 7 && k <= 10));
        }

        internal static bool Equal(BsonValue a, BsonValue b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            var k = Kind(a);
            if (k != Kind(b)) return false;
            switch (k)
            {
                case 2: case 3: case 4: case 5: case 7: case 8: case 9: case 10: return Compare(a, b) == 0;
                default: return a.Equals(b);
            }
        }

        /// <summary>Total order used for sorting and range queries.</summary>
        internal static int Compare(BsonValue a, BsonValue b)
        {
            int ka = Kind(a), kb = Kind(b);
            if (ka != kb) return ka.CompareTo(kb);
            switch (ka)
            {
                case 2: return CompareNumbers(a, b);
                case 3: return Math.Sign(string.CompareOrdinal(Text(a), Text(b)));
                case 4:
                {
                    BsonDocument x = a.AsBsonDocument, y = b.AsBsonDocument;
                    for (var i = 0; i < x.ElementCount && i < y.ElementCount; i++)
                    {
                        var c = string.CompareOrdinal(x.GetElement(i).Name, y.GetElement(i).Name);
                        if (c == 0) c = Compare(x[i], y[i]);
                        if (c != 0) return Math.Sign(c);
                    }
                    return x.ElementCount.CompareTo(y.ElementCount);
                }
                case 5:
                {
                    BsonArray x = a.AsBsonArray, y = b.AsBsonArray;
                    for (var i = 0; i < x.Count && i < y.Count; i++)
                    {
                        var c = Compare(x[i], y[i]);
                        if (c != 0) return c;
                    }
                    return x.Count.CompareTo(y.Count);
                }
                case 7: return a.AsObjectId.CompareTo(b.AsObjectId);
                case 8: return a.AsBoolean.CompareTo(b.AsBoolean);
                case 9: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 10: return ((ulong)a.AsBsonTimestamp.Value).CompareTo((ulong)b.AsBsonTimestamp.Value);
                case 11:
                {
                    var c = string.CompareOrdinal(a.AsBsonRegularExpression.Pattern, b.AsBsonRegularExpression.Pattern);
                    return Math.Sign(c != 0 ? c : string.CompareOrdinal(a.AsBsonRegularExpression.Options, b.AsBsonRegularExpression.Options));
                }
                case 0: case 1: case 13: return 0;
                default: return a.CompareTo(b);
            }
        }

        private static string Text(BsonValue v)
        {
            return v.BsonType == BsonType.Symbol ? v.AsBsonSymbol.Name : v.AsString;
        }

        private static int CompareNumbers(BsonValue a, BsonValue b)
        {
            if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
            {
                try { return a.ToDecimal().CompareTo(b.ToDecimal()); }
                catch (OverflowException) { }
            }
            if (a.BsonType != BsonType.Double && b.BsonType != BsonType.Double && a.BsonType != BsonType.Decimal128 && b.BsonType != BsonType.Decimal128)
                return a.ToInt64().CompareTo(b.ToInt64());
            return a.ToDouble().CompareTo(b.ToDouble());
        }
    }
}
