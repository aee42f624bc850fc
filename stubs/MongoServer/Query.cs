// Stand-in for a MongoDB server: the query operators that the project's filters and the
// driver's LINQ produce, and field paths.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoServer
{
    /// <summary>
    /// Tests documents against query filters. Matches walks top-level fields and logical operators,
    /// and MatchesField applies a field's operators to every value Resolve finds at its path. Get
    /// and Set read and write single values by dotted path.
    /// </summary>
    public static class Query
    {
        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                switch (element.Name)
                {
                    case "$and":
                        if (!element.Value.AsBsonArray.All(x => Matches(document, x.AsBsonDocument))) return false;
                        break;
                    case "$or":
                        if (!element.Value.AsBsonArray.Any(x => Matches(document, x.AsBsonDocument))) return false;
                        break;
                    case "$nor":
                        if (element.Value.AsBsonArray.Any(x => Matches(document, x.AsBsonDocument))) return false;
                        break;
                    default:
                        // Top-level operators other than $and, $or and $nor, such as $expr or
                        // $text, throw here, though MongoDB accepts them.
                        if (element.Name.StartsWith("$"))
                            throw new NotSupportedException("unknown query operator " + element.Name);
                        if (!MatchesField(Resolve(document, element.Name), element.Value))
                            return false;
                        break;
                }
            }
            return true;
        }

        private static bool MatchesField(List<BsonValue> values, BsonValue condition)
        {
            if (condition.IsBsonRegularExpression)
                return values.Any(x => IsMatch(condition.AsBsonRegularExpression, x));
            if (!condition.IsBsonDocument || !condition.AsBsonDocument.Names.Any(x => x.StartsWith("$")))
                return MatchesValue(values, condition);
            var operators = condition.AsBsonDocument;
            foreach (var op in operators)
            {
                var arg = op.Value;
                bool result;
                switch (op.Name)
                {
                    case "$eq": result = MatchesValue(values, arg); break;
                    case "$ne": result = !MatchesValue(values, arg); break;
                    case "$gt": result = values.Any(x => Comparable(x, arg) && x.CompareTo(arg) > 0); break;
                    case "$gte": result = values.Any(x => Comparable(x, arg) && x.CompareTo(arg) >= 0); break;
                    case "$lt": result = values.Any(x => Comparable(x, arg) && x.CompareTo(arg) < 0); break;
                    case "$lte": result = values.Any(x => Comparable(x, arg) && x.CompareTo(arg) <= 0); break;
                    case "$in": result = arg.AsBsonArray.Any(x => MatchesField(values, x)); break;
                    case "$nin": result = !arg.AsBsonArray.Any(x => MatchesField(values, x)); break;
                    case "$exists": result = values.Count > 0 == arg.ToBoolean(); break;
                    case "$not": result = !MatchesField(values, arg); break;
                    case "$regex":
                        var options = operators.GetValue("$options", "").AsString;
                        var regex = arg.IsBsonRegularExpression ? new BsonRegularExpression(arg.AsBsonRegularExpression.Pattern, options == "" ? arg.AsBsonRegularExpression.Options : options) : new BsonRegularExpression(arg.AsString, options);
                        result = values.Any(x => IsMatch(regex, x));
                        break;
                    case "$options": result = true; break;
                    // Field operators such as $elemMatch, $size, $all and $type are not known and
                    // throw here.
                    default: throw new NotSupportedException("unknown query operator " + op.Name);
                }
                if (!result)
                    return false;
            }
            return true;
        }

        /// <summary>Equality as a query has it: an array matches by element, null matches null and a missing field.</summary>
        private static bool MatchesValue(List<BsonValue> values, BsonValue value)
        {
            if (value.IsBsonNull)
                return values.Count == 0 || values.Any(x => x.IsBsonNull);
            return values.Any(x => Equal(x, value));
        }

        public static bool Equal(BsonValue a, BsonValue b)
        {
            return Comparable(a, b) && a.CompareTo(b) == 0;
        }

        /// <summary>Values compare only within one kind: numbers with numbers, else the same BSON type.</summary>
        private static bool Comparable(BsonValue a, BsonValue b)
        {
            return a.IsNumeric && b.IsNumeric || a.BsonType == b.BsonType;
        }

        private static bool IsMatch(BsonRegularExpression regex, BsonValue value)
        {
            if (!value.IsString)
                return false;
            var options = RegexOptions.None;
            foreach (char c in regex.Options)
                options |= c == 'i' ? RegexOptions.IgnoreCase : c == 'm' ? RegexOptions.Multiline : c == 's' ? RegexOptions.Singleline : c == 'x' ? RegexOptions.IgnorePatternWhitespace : RegexOptions.None;
            // Patterns run on .NET's Regex engine, not the PCRE engine MongoDB uses, whose syntax
            // differs in places.
            return Regex.IsMatch(value.AsString, regex.Pattern, options);
        }

        /// <summary>The values at a dotted path, an array giving itself and its elements; none when missing.</summary>
        public static List<BsonValue> Resolve(BsonValue value, string path)
        {
            var result = new List<BsonValue>();
            Resolve(value, path.Split('.'), 0, result);
            return result;
        }

        private static void Resolve(BsonValue value, string[] parts, int index, List<BsonValue> result)
        {
            if (index == parts.Length)
            {
                result.Add(value);
                if (value.IsBsonArray)
                    result.AddRange(value.AsBsonArray);
                return;
            }
            BsonValue child;
            if (value.IsBsonDocument && value.AsBsonDocument.TryGetValue(parts[index], out child))
                Resolve(child, parts, index + 1, result);
            else if (value.IsBsonArray)
                foreach (var element in value.AsBsonArray.Where(x => x.IsBsonDocument))
                    Resolve(element, parts, index, result);
        }

        /// <summary>The value at a dotted path through documents, or null when missing.</summary>
        public static BsonValue Get(BsonDocument document, string path)
        {
            BsonValue value = document;
            foreach (var part in path.Split('.'))
            {
                if (!value.IsBsonDocument || !value.AsBsonDocument.TryGetValue(part, out value))
                    return null;
            }
            return value;
        }

        public static void Set(BsonDocument document, string path, BsonValue value)
        {
            var parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                // A scalar in the middle of a path is replaced by a new document, where MongoDB
                // refuses to create a field inside a non-document value.
                if (!document.Contains(parts[i]) || !document[parts[i]].IsBsonDocument)
                    document[parts[i]] = new BsonDocument();
                document = document[parts[i]].AsBsonDocument;
            }
            document[parts[parts.Length - 1]] = value;
        }
    }
}
