// Stands in for the legacy driver's query builders (MongoDB.Driver.Builders.Query and Query<T>)
// and for the server's query matching: a built query is a predicate over stored BSON documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoDB.Driver
{
    /// <summary>A query built by MongoDB.Driver.Builders.Query.</summary>
    public interface IMongoQuery
    {
    }

    internal sealed class QueryNode : IMongoQuery
    {
        internal readonly Func<BsonDocument, bool> Test;
        private readonly Func<string> _text;

        /// <summary>text renders the query in the server's JSON form, for ToString only.</summary>
        internal QueryNode(Func<BsonDocument, bool> test, Func<string> text)
        {
            Test = test;
            _text = text;
        }

        /// <summary>Null (no query) matches every document.</summary>
        internal static Func<BsonDocument, bool> Of(IMongoQuery query)
        {
            if (query == null) return d => true;
            var node = query as QueryNode;
            if (node == null) throw new ArgumentException("Queries must come from MongoDB.Driver.Builders.Query.");
            return node.Test;
        }

        public override string ToString()
        {
            return _text();
        }
    }
}

namespace MongoDB.Driver.Builders
{
    public static class Query
    {
        public static IMongoQuery EQ(string name, BsonValue value)
        {
            value = value ?? BsonNull.Value;
            var path = Path(name);
            return Node(d => EqMatch(BsonOrder.Reach(d, path), value), name, "$eq", value);
        }

        public static IMongoQuery NE(string name, BsonValue value)
        {
            value = value ?? BsonNull.Value;
            var path = Path(name);
            return Node(d => !EqMatch(BsonOrder.Reach(d, path), value), name, "$ne", value);
        }

        public static IMongoQuery GT(string name, BsonValue value) { return Range(name, value, "$gt", c => c > 0); }
        public static IMongoQuery GTE(string name, BsonValue value) { return Range(name, value, "$gte", c => c >= 0); }
        public static IMongoQuery LT(string name, BsonValue value) { return Range(name, value, "$lt", c => c < 0); }
        public static IMongoQuery LTE(string name, BsonValue value) { return Range(name, value, "$lte", c => c <= 0); }

        /// <summary>Matches when the field (or an element of it) equals one of values.</summary>
        public static IMongoQuery In(string name, IEnumerable<BsonValue> values)
        {
            var list = List(values);
            var path = Path(name);
            return Node(d => { var found = BsonOrder.Reach(d, path); return list.Any(v => EqMatch(found, v)); }, name, "$in", new BsonArray(list));
        }

        /// <summary>Matches when the field (an array) holds every one of values; no values match nothing.</summary>
        public static IMongoQuery All(string name, IEnumerable<BsonValue> values)
        {
            var list = List(values);
            var path = Path(name);
            return Node(d => { var found = BsonOrder.Reach(d, path); return list.Count > 0 && list.All(v => EqMatch(found, v)); }, name, "$all", new BsonArray(list));
        }

        /// <summary>Matches when the field is missing.</summary>
        public static IMongoQuery NotExists(string name)
        {
            var path = Path(name);
            return Node(d => BsonOrder.Reach(d, path).Count == 0, name, "$exists", false);
        }

        /// <summary>Matches when the field is a string (or an array holding one) that the regular expression matches.</summary>
        public static IMongoQuery Matches(string name, BsonRegularExpression regex)
        {
            if (regex == null) throw new ArgumentNullException("regex");
            var re = regex.ToRegex();
            var path = Path(name);
            return Node(d => BsonOrder.Any(BsonOrder.Reach(d, path), v => v.IsString && re.IsMatch(v.AsString)), name, null, regex);
        }

        public static IMongoQuery And(params IMongoQuery[] queries) { return And((IEnumerable<IMongoQuery>)queries); }

        /// <summary>Matches when every query does; null entries are left out.</summary>
        public static IMongoQuery And(IEnumerable<IMongoQuery> queries)
        {
            var list = Parts(queries);
            var parts = list.Where(q => q != null).Select(QueryNode.Of).ToList();
            return new QueryNode(d => parts.All(t => t(d)), () => "{ \"$and\" : [" + string.Join(", ", list.Where(q => q != null)) + "] }");
        }

        public static IMongoQuery Or(params IMongoQuery[] queries) { return Or((IEnumerable<IMongoQuery>)queries); }

        /// <summary>Matches when one query does; a null entry matches everything.</summary>
        public static IMongoQuery Or(IEnumerable<IMongoQuery> queries)
        {
            var list = Parts(queries);
            var parts = list.Select(QueryNode.Of).ToList();
            return new QueryNode(d => parts.Any(t => t(d)), () => "{ \"$or\" : [" + string.Join(", ", list.Select(q => q == null ? "{ }" : q.ToString())) + "] }");
        }

        public static IMongoQuery Not(IMongoQuery query)
        {
            if (query == null) throw new ArgumentNullException("query");
            var test = QueryNode.Of(query);
            return new QueryNode(d => !test(d), () => "{ \"$not\" : " + query + " }");
        }

        // EQ rule: null matches a missing or null field; otherwise a value, or an element of an
        // array value, must equal it (an array value also equals a whole array).
        private static bool EqMatch(List<BsonValue> found, BsonValue value)
        {
            if (BsonOrder.IsNull(value) && found.Count == 0) return true;
            return BsonOrder.Any(found, v => BsonOrder.Equal(v, value));
        }

        private static IMongoQuery Range(string name, BsonValue value, string op, Func<int, bool> accept)
        {
            if (value == null) throw new ArgumentNullException("value");
            var path = Path(name);
            return Node(d => BsonOrder.Any(BsonOrder.Reach(d, path), v => BsonOrder.Comparable(v, value) && accept(BsonOrder.Compare(v, value))), name, op, value);
        }

        private static List<IMongoQuery> Parts(IEnumerable<IMongoQuery> queries)
        {
            if (queries == null) throw new ArgumentNullException("queries");
            return queries.ToList();
        }

        private static List<BsonValue> List(IEnumerable<BsonValue> values)
        {
            if (values == null) throw new ArgumentNullException("values");
            return values.Select(v => v ?? BsonNull.Value).ToList();
        }

        private static string[] Path(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            return name.Split('.');
        }

        private static IMongoQuery Node(Func<BsonDocument, bool> test, string name, string op, BsonValue value)
        {
            return new QueryNode(test, () => new BsonDocument(name, op == null ? value : new BsonDocument(op, value)).ToString());
        }
    }

    /// <summary>Typed queries: a member expression names the field (Id is "_id"); values go through the member's serializer.</summary>
    public static class Query<TDocument>
    {
        public static IMongoQuery EQ<TMember>(Expression<Func<TDocument, TMember>> memberExpression, TMember value)
        {
            var m = MemberField.Of(memberExpression);
            return Query.EQ(m.Name, m.ToBson(value));
        }

        public static IMongoQuery In<TMember>(Expression<Func<TDocument, TMember>> memberExpression, IEnumerable<TMember> values)
        {
            if (values == null) throw new ArgumentNullException("values");
            var m = MemberField.Of(memberExpression);
            return Query.In(m.Name, values.Select(v => m.ToBson(v)).ToList());
        }

        public static IMongoQuery Matches(Expression<Func<TDocument, string>> memberExpression, BsonRegularExpression regex)
        {
            return Query.Matches(MemberField.Of(memberExpression).Name, regex);
        }

        public static IMongoQuery Matches(Expression<Func<TDocument, IEnumerable<string>>> memberExpression, BsonRegularExpression regex)
        {
            return Query.Matches(MemberField.Of(memberExpression).Name, regex);
        }
    }

    /// <summary>The BSON element name (dotted for nested members) and serializer of a member expression such as x => x.Id.</summary>
    internal sealed class MemberField
    {
        internal string Name;
        internal IBsonSerializer Serializer;

        internal static MemberField Of(LambdaExpression lambda)
        {
            if (lambda == null) throw new ArgumentNullException("memberExpression");
            StandIn.Init();
            var names = new List<string>();
            IBsonSerializer serializer = null;
            var e = Strip(lambda.Body);
            var member = e as MemberExpression;
            while (member != null && member.Expression != null)
            {
                var map = BsonClassMap.LookupClassMap(member.Expression.Type).AllMemberMaps.FirstOrDefault(mm => mm.MemberName == member.Member.Name);
                names.Insert(0, map != null ? map.ElementName : member.Member.Name);
                if (serializer == null && map != null) serializer = map.GetSerializer();
                e = Strip(member.Expression);
                member = e as MemberExpression;
            }
            if (!(e is ParameterExpression) || names.Count == 0)
                throw new ArgumentException("Expected a member expression such as x => x.Name, got " + lambda);
            return new MemberField { Name = string.Join(".", names), Serializer = serializer };
        }

        private static Expression Strip(Expression e)
        {
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked || e.NodeType == ExpressionType.TypeAs)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        internal BsonValue ToBson(object value)
        {
            if (value == null) return BsonNull.Value;
            if (Serializer == null) return BsonValue.Create(value);
            var doc = new BsonDocument();
            using (var writer = new BsonDocumentWriter(doc))
            {
                writer.WriteStartDocument();
                writer.WriteName("v");
                Serializer.Serialize(BsonSerializationContext.CreateRoot(writer), value);
                writer.WriteEndDocument();
            }
            return doc["v"];
        }
    }
}
