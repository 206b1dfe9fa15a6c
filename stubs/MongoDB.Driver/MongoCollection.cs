// Stands in for the legacy driver's MongoCollection and MongoCollection<T>: reads and writes one
// collection file through Store, as whole documents, under its lock.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver.Builders;

namespace MongoDB.Driver
{
    public abstract class MongoCollection
    {
        internal readonly Store Store;

        /// <summary>Made only by MongoDatabase.GetCollection, so MongoServer.Create has run StandIn.Init.</summary>
        internal MongoCollection(Store store)
        {
            Store = store;
        }

        /// <summary>Number of documents in the collection.</summary>
        public long Count()
        {
            return Store.Read().Count;
        }

        /// <summary>Adds documents (a new ObjectId is set on each one whose Id is empty).</summary>
        public void InsertBatch<TNominalType>(IEnumerable<TNominalType> documents)
        {
            if (documents == null) throw new ArgumentNullException("documents");
            var docs = documents.Select(ToStored).ToList();
            Store.Append(docs, current =>
            {
                var ids = new HashSet<BsonValue>(current.Select(d => d["_id"]), IdComparer.Instance);
                foreach (var d in docs)
                    if (!ids.Add(d["_id"])) throw new InvalidOperationException("E11000 duplicate key error: _id " + d["_id"]);
            });
        }

        /// <summary>Changes the first document matching query (null = any); no document is added when none matches.</summary>
        public void Update(IMongoQuery query, IMongoUpdate update)
        {
            var builder = update as UpdateBuilder;
            if (builder == null) throw new ArgumentException("Updates must come from MongoDB.Driver.Builders.Update.", "update");
            var test = QueryNode.Of(query);
            Store.Modify(current =>
            {
                var i = current.FindIndex(d => test(d));
                if (i < 0) return null;
                var changed = current[i].DeepClone().AsBsonDocument;
                builder.Apply(changed);
                var next = new List<BsonDocument>(current);
                next[i] = changed;
                return next;
            });
        }

        /// <summary>Removes every document matching query (null = all).</summary>
        public void Remove(IMongoQuery query)
        {
            var test = QueryNode.Of(query);
            Store.Modify(current =>
            {
                var next = current.Where(d => !test(d)).ToList();
                return next.Count == current.Count ? null : next;
            });
        }

        public void RemoveAll()
        {
            Remove(null);
        }

        /// <summary>Indexes only speed up a real server: here the call checks its keys and does nothing.</summary>
        public void CreateIndex(params string[] keyNames)
        {
            if (keyNames == null || keyNames.Length == 0 || keyNames.Any(string.IsNullOrEmpty)) throw new ArgumentException("Index keys can't be empty.", "keyNames");
        }

        /// <summary>Indexes are not kept (see CreateIndex): nothing to drop.</summary>
        public void DropIndexByName(string indexName)
        {
            if (string.IsNullOrEmpty(indexName)) throw new ArgumentNullException("indexName");
        }

        /// <summary>
        /// The stored form of document: an empty id gets a new one (set on the object itself, as
        /// callers read it back), then the document is serialized with its class map.
        /// </summary>
        internal BsonDocument ToStored<TNominalType>(TNominalType document)
        {
            if (document == null) throw new ArgumentNullException("document");
            var provider = BsonSerializer.LookupSerializer<TNominalType>() as IBsonIdProvider;
            object id;
            Type idType;
            IIdGenerator generator;
            if (provider != null && provider.GetDocumentId(document, out id, out idType, out generator) && generator != null && generator.IsEmpty(id))
                provider.SetDocumentId(document, generator.GenerateId(this, document));
            var doc = document.ToBsonDocument(typeof(TNominalType));
            if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            return doc;
        }

        private sealed class IdComparer : IEqualityComparer<BsonValue>
        {
            internal static readonly IdComparer Instance = new IdComparer();
            public bool Equals(BsonValue x, BsonValue y) { return BsonOrder.Equal(x, y); }
            public int GetHashCode(BsonValue v) { return BsonOrder.IsNull(v) ? 0 : BsonOrder.Kind(v) == 2 ? v.ToDouble().GetHashCode() : v.GetHashCode(); }
        }
    }

    public class MongoCollection<TDefaultDocument> : MongoCollection
    {
        internal MongoCollection(Store store) : base(store)
        {
        }

        /// <summary>A cursor over the documents matching query (null = all), evaluated when enumerated.</summary>
        public MongoCursor<TDefaultDocument> Find(IMongoQuery query)
        {
            return new MongoCursor<TDefaultDocument>(this, QueryNode.Of(query));
        }

        public MongoCursor<TDefaultDocument> FindAll()
        {
            return Find(null);
        }

        /// <summary>The document whose _id equals id, or null.</summary>
        public TDefaultDocument FindOneById(BsonValue id)
        {
            var doc = Store.Read().FirstOrDefault(d => BsonOrder.Equal(d.GetValue("_id", BsonNull.Value), id ?? BsonNull.Value));
            return doc == null ? default(TDefaultDocument) : BsonSerializer.Deserialize<TDefaultDocument>(doc);
        }

        /// <summary>Adds document; one with the same _id already stored is an error.</summary>
        public void Insert(TDefaultDocument document)
        {
            InsertBatch(new[] { document });
        }

        /// <summary>Replaces the document with the same _id, or adds it (with a new id when its Id is empty).</summary>
        public void Save(TDefaultDocument document)
        {
            var doc = ToStored(document);
            Store.Modify(current =>
            {
                var next = new List<BsonDocument>(current);
                var i = next.FindIndex(d => BsonOrder.Equal(d.GetValue("_id", BsonNull.Value), doc["_id"]));
                if (i < 0) next.Add(doc);
                else next[i] = doc;
                return next;
            });
        }
    }
}
