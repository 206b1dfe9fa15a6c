// Stands in for the legacy driver's MongoCursor and MongoCursor<T>: a query plus sort, skip and
// limit, run against the collection file each time it is enumerated or counted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver.Builders;

namespace MongoDB.Driver
{
    public abstract class MongoCursor
    {
        internal MongoCursor()
        {
        }

        /// <summary>Number of matching documents, ignoring skip and limit.</summary>
        public abstract long Count();

        /// <summary>Number of documents enumeration returns: matches after skip and limit.</summary>
        public abstract long Size();
    }

    public class MongoCursor<TDocument> : MongoCursor, IEnumerable<TDocument>
    {
        private readonly MongoCollection _collection;
        private readonly Func<BsonDocument, bool> _test;
        private SortByBuilder _sort;
        private int _skip, _limit;

        internal MongoCursor(MongoCollection collection, Func<BsonDocument, bool> test)
        {
            _collection = collection;
            _test = test;
        }

        public MongoCursor<TDocument> SetSortOrder(IMongoSortBy sortBy)
        {
            var builder = sortBy as SortByBuilder;
            if (builder == null) throw new ArgumentException("Sort orders must come from MongoDB.Driver.Builders.SortBy.", "sortBy");
            _sort = builder;
            return this;
        }

        public MongoCursor<TDocument> SetSkip(int skip)
        {
            if (skip < 0) throw new ArgumentOutOfRangeException("skip");
            _skip = skip;
            return this;
        }

        /// <summary>At most limit documents (0 = no limit; a negative limit counts as its size).</summary>
        public MongoCursor<TDocument> SetLimit(int limit)
        {
            _limit = limit;
            return this;
        }

        public override long Count()
        {
            return _collection.Store.Read().Count(_test);
        }

        public override long Size()
        {
            return Page().Count();
        }

        public IEnumerator<TDocument> GetEnumerator()
        {
            return Page().Select(d => BsonSerializer.Deserialize<TDocument>(d)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Filtering, sorting and paging work on the stored snapshot, which is never changed in place.
        private IEnumerable<BsonDocument> Page()
        {
            IEnumerable<BsonDocument> docs = _collection.Store.Read().Where(_test);
            if (_sort != null) docs = _sort.Sort(docs);
            if (_skip > 0) docs = docs.Skip(_skip);
            if (_limit != 0) docs = docs.Take(_limit == int.MinValue ? int.MaxValue : Math.Abs(_limit));
            return docs;
        }
    }
}
