// Stands in for the legacy driver's update and sort builders (MongoDB.Driver.Builders.Update,
// UpdateBuilder, SortBy, SortByBuilder) and for how the server applies $set and sorts results.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoDB.Driver
{
    /// <summary>An update built by MongoDB.Driver.Builders.Update.</summary>
    public interface IMongoUpdate
    {
    }

    /// <summary>A sort order built by MongoDB.Driver.Builders.SortBy.</summary>
    public interface IMongoSortBy
    {
    }
}

namespace MongoDB.Driver.Builders
{
    public static class Update
    {
        public static UpdateBuilder Set(string name, BsonValue value)
        {
            return new UpdateBuilder().Set(name, value);
        }
    }

    /// <summary>A list of $set operations, applied in order.</summary>
    public sealed class UpdateBuilder : IMongoUpdate
    {
        private readonly BsonDocument _set = new BsonDocument(true);

        internal UpdateBuilder()
        {
        }

        public UpdateBuilder Set(string name, BsonValue value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            _set.Add(name, value ?? BsonNull.Value);
            return this;
        }

        /// <summary>Sets each field of doc, creating missing fields and sub-documents on a dotted name.</summary>
        internal void Apply(BsonDocument doc)
        {
            foreach (var e in _set)
            {
                var path = e.Name.Split('.');
                if (path[0] == "_id") throw new InvalidOperationException("Mod on _id not allowed");
                BsonValue target = doc;
                for (var i = 0; i < path.Length - 1; i++) target = Child(target, path[i], e.Name);
                Put(target, path[path.Length - 1], e.Value.DeepClone(), e.Name);
            }
        }

        private static BsonValue Child(BsonValue parent, string key, string name)
        {
            var doc = parent as BsonDocument;
            BsonValue child;
            if (doc != null)
            {
                if (!doc.TryGetValue(key, out child) || child.IsBsonNull) doc[key] = child = new BsonDocument();
                return child;
            }
            int index;
            var array = parent as BsonArray;
            if (array != null && int.TryParse(key, out index) && index >= 0)
            {
                while (array.Count <= index) array.Add(BsonNull.Value);
                if (array[index].IsBsonNull) array[index] = new BsonDocument();
                return array[index];
            }
            throw new InvalidOperationException("Cannot $set " + name + ": " + key + " is inside a " + parent.BsonType);
        }

        private static void Put(BsonValue parent, string key, BsonValue value, string name)
        {
            var doc = parent as BsonDocument;
            if (doc != null) { doc[key] = value; return; }
            int index;
            var array = parent as BsonArray;
            if (array == null || !int.TryParse(key, out index) || index < 0)
                throw new InvalidOperationException("Cannot $set " + name + ": " + key + " is inside a " + parent.BsonType);
            while (array.Count <= index) array.Add(BsonNull.Value);
            array[index] = value;
        }

        public override string ToString()
        {
            return new BsonDocument("$set", _set).ToString();
        }
    }

    public static class SortBy
    {
        public static SortByBuilder Ascending(params string[] keys) { return new SortByBuilder().Ascending(keys); }
        public static SortByBuilder Descending(params string[] keys) { return new SortByBuilder().Descending(keys); }
    }

    /// <summary>Sort keys in order: 1 ascending, -1 descending.</summary>
    public sealed class SortByBuilder : IMongoSortBy
    {
        private readonly List<KeyValuePair<string[], int>> _keys = new List<KeyValuePair<string[], int>>();

        internal SortByBuilder()
        {
        }

        public SortByBuilder Ascending(params string[] keys) { return Add(keys, 1); }
        public SortByBuilder Descending(params string[] keys) { return Add(keys, -1); }

        private SortByBuilder Add(string[] keys, int direction)
        {
            if (keys == null) throw new ArgumentNullException("keys");
            foreach (var k in keys)
            {
                if (string.IsNullOrEmpty(k)) throw new ArgumentNullException("keys");
                _keys.Add(new KeyValuePair<string[], int>(k.Split('.'), direction));
            }
            return this;
        }

        /// <summary>
        /// Stable multi-key sort; a missing field sorts as null, below every other value. An array
        /// field sorts by its smallest element ascending and its largest descending, as the server does.
        /// </summary>
        internal IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> docs)
        {
            var keyed = docs.Select(d => new KeyValuePair<BsonValue[], BsonDocument>(_keys.Select(k => Key(d, k)).ToArray(), d));
            return keyed.OrderBy(x => x.Key, Comparer<BsonValue[]>.Create(CompareKeys)).Select(x => x.Value);
        }

        private static BsonValue Key(BsonDocument doc, KeyValuePair<string[], int> key)
        {
            BsonValue best = null;
            foreach (var v in BsonOrder.Reach(doc, key.Key))
            {
                var array = v as BsonArray;
                var candidates = array != null && array.Count > 0 ? (IEnumerable<BsonValue>)array : new[] { v };
                foreach (var c in candidates)
                    if (best == null || BsonOrder.Compare(c, best) * key.Value < 0) best = c;
            }
            return best ?? BsonNull.Value;
        }

        private int CompareKeys(BsonValue[] a, BsonValue[] b)
        {
            for (var i = 0; i < _keys.Count; i++)
            {
                var c = BsonOrder.Compare(a[i], b[i]) * _keys[i].Value;
                if (c != 0) return c;
            }
            return 0;
        }

        public override string ToString()
        {
            var doc = new BsonDocument(true);
            foreach (var k in _keys) doc.Add(string.Join(".", k.Key), k.Value);
            return doc.ToString();
        }
    }
}
