// Stand-in for a MongoDB server: the aggregation stages and expressions that the project and a
// caller's LINQ on its queryables use.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoServer
{
    /// <summary>
    /// Runs an aggregation pipeline over in-memory documents, each stage turning the whole list
    /// into the next one. Project, Group and Eval compute expressions per document, and Compare
    /// orders values for $sort and expression comparisons. Add sums numbers for $sum and for the
    /// server's $inc.
    /// </summary>
    public static class Aggregation
    {
        public static List<BsonDocument> Run(IEnumerable<BsonDocument> documents, BsonArray pipeline)
        {
            foreach (BsonDocument stage in pipeline)
            {
                var spec = stage.GetElement(0);
                switch (spec.Name)
                {
                    case "$match": documents = documents.Where(x => Query.Matches(x, spec.Value.AsBsonDocument)).ToList(); break;
                    case "$group": documents = Group(documents, spec.Value.AsBsonDocument); break;
                    case "$project": documents = documents.Select(x => Project(x, spec.Value.AsBsonDocument)).ToList(); break;
                    case "$limit": documents = documents.Take(spec.Value.ToInt32()).ToList(); break;
                    case "$skip": documents = documents.Skip(spec.Value.ToInt32()).ToList(); break;
                    case "$sort": documents = documents.OrderBy(x => x, Comparer<BsonDocument>.Create((a, b) => spec.Value.AsBsonDocument
                        .Select(key => key.Value.ToInt32() * Compare(Query.Get(a, key.Name), Query.Get(b, key.Name))).FirstOrDefault(x => x != 0))).ToList(); break;
                    case "$count":
                        int count = documents.Count();
                        documents = count == 0 ? new List<BsonDocument>() : new List<BsonDocument> { new BsonDocument(spec.Value.AsString, count) };
                        break;
                    default: throw new NotSupportedException("unknown pipeline stage " + spec.Name);
                }
            }
            return documents.ToList();
        }

        /// <summary>Inclusion of the named fields, or the value of an expression; _id is kept unless excluded.</summary>
        public static BsonDocument Project(BsonDocument document, BsonDocument spec)
        {
            var result = new BsonDocument();
            if (!spec.Contains("_id") && document.Contains("_id"))
                result["_id"] = document["_id"];
            foreach (var element in spec)
            {
                // A 0 or false field is only left out, unlike MongoDB, where it makes an exclusion
                // projection that keeps every other field; here the result holds only _id and the
                // fields named with true values or expressions.
                bool flag = element.Value.IsNumeric || element.Value.IsBoolean;
                var value = flag ? Query.Get(document, element.Name) : Eval(document, element.Value);
                if ((!flag || element.Value.ToBoolean()) && value != null)
                    Query.Set(result, element.Name, value);
            }
            return result;
        }

        private static List<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument spec)
        {
            var groups = new List<KeyValuePair<BsonValue, List<BsonDocument>>>();
            foreach (var document in documents)
            {
                var key = Eval(document, spec["_id"]) ?? BsonNull.Value;
                var group = groups.FirstOrDefault(x => x.Key.Equals(key));
                if (group.Key == null)
                    groups.Add(group = new KeyValuePair<BsonValue, List<BsonDocument>>(key, new List<BsonDocument>()));
                group.Value.Add(document);
            }
            return groups.Select(group =>
            {
                var result = new BsonDocument("_id", group.Key);
                foreach (var field in spec.Where(x => x.Name != "_id"))
                {
                    var accumulator = field.Value.AsBsonDocument.GetElement(0);
                    // Only $sum is known as an accumulator; MongoDB's others, such as $avg, $max
                    // or $push, throw here.
                    if (accumulator.Name != "$sum")
                        throw new NotSupportedException("unknown accumulator " + accumulator.Name);
                    BsonValue sum = 0;
                    foreach (var document in group.Value)
                    {
                        var value = Eval(document, accumulator.Value);
                        if (value != null && value.IsNumeric)
                            sum = Add(sum, value);
                    }
                    result[field.Name] = sum;
                }
                return result;
            }).ToList();
        }

        /// <summary>
        /// The value of an expression; null for a missing field, which a document expression
        /// leaves out and a comparison takes as undefined, below a stored null.
        /// </summary>
        public static BsonValue Eval(BsonDocument document, BsonValue expression)
        {
            if (expression.IsString && expression.AsString.StartsWith("$"))
                return Query.Get(document, expression.AsString.Substring(1));
            if (expression.IsBsonArray)
                return new BsonArray(expression.AsBsonArray.Select(x => Eval(document, x) ?? BsonNull.Value));
            if (!expression.IsBsonDocument)
                return expression;
            var spec = expression.AsBsonDocument;
            if (spec.ElementCount == 0 || !spec.GetElement(0).Name.StartsWith("$"))
            {
                var result = new BsonDocument();
                foreach (var element in spec)
                {
                    var value = Eval(document, element.Value);
                    if (value != null)
                        result[element.Name] = value;
                }
                return result;
            }
            var op = spec.GetElement(0);
            var args = op.Value.IsBsonArray ? op.Value.AsBsonArray.ToList() : new List<BsonValue> { op.Value };
            switch (op.Name)
            {
                case "$cond":
                    return Eval(document, IsTrue(Eval(document, args[0])) ? args[1] : args[2]);
                case "$eq": return Compare(Eval(document, args[0]), Eval(document, args[1])) == 0;
                case "$ne": return Compare(Eval(document, args[0]), Eval(document, args[1])) != 0;
                case "$gt": return Compare(Eval(document, args[0]), Eval(document, args[1])) > 0;
                case "$gte": return Compare(Eval(document, args[0]), Eval(document, args[1])) >= 0;
                case "$lt": return Compare(Eval(document, args[0]), Eval(document, args[1])) < 0;
                case "$lte": return Compare(Eval(document, args[0]), Eval(document, args[1])) <= 0;
                case "$in":
                    var value = Eval(document, args[0]);
                    return Eval(document, args[1]).AsBsonArray.Any(x => Compare(value, x) == 0);
                case "$sum":
                    BsonValue sum = 0;
                    foreach (var arg in args.Select(x => Eval(document, x)).Where(x => x != null))
                        foreach (var item in arg.IsBsonArray ? arg.AsBsonArray.ToList() : new List<BsonValue> { arg })
                            if (item.IsNumeric)
                                sum = Add(sum, item);
                    return sum;
                default:
                    throw new NotSupportedException("unknown expression operator " + op.Name);
            }
        }

        private static bool IsTrue(BsonValue value)
        {
            return value != null && !value.IsBsonNull && !value.IsBsonUndefined && value.ToBoolean();
        }

        /// <summary>Missing and undefined are one value, below null; numbers compare by value, strings by code unit.</summary>
        public static int Compare(BsonValue a, BsonValue b)
        {
            if (a != null && b != null && a.IsString && b.IsString)
                return string.CompareOrdinal(a.AsString, b.AsString);
            return (a ?? BsonUndefined.Value).CompareTo(b ?? BsonUndefined.Value);
        }

        public static BsonValue Add(BsonValue a, BsonValue b)
        {
            // A Decimal128 operand turns the sum into a double, whereas MongoDB keeps decimal sums
            // as Decimal128.
            if (a.IsDouble || b.IsDouble || a.IsDecimal128 || b.IsDecimal128)
                return a.ToDouble() + b.ToDouble();
            long sum = a.ToInt64() + b.ToInt64();
            if (a.IsInt64 || b.IsInt64 || sum > int.MaxValue || sum < int.MinValue)
                return sum;
            return (int)sum;
        }
    }
}
