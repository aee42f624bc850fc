using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace Aldabex.Helpers
{
    /// <summary>
    /// General helpers for strings, lists, data rows and readers.
    /// </summary>
    public static class Extensions
    {
        public static bool EqualsIgnoreCase(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsIgnoreCase(this IEnumerable<string> list, string text)
        {
            return list.Any(x => x.EqualsIgnoreCase(text));
        }

        /// <summary>
        /// Null, DBNull and BSON null give "".
        /// </summary>
        public static string ToStringAndTrim(this object value)
        {
            value = value.DBNullToNull();
            return value == null || value is BsonNull ? "" : value.ToString().Trim();
        }

        public static object DBNullToNull(this object value)
        {
            return value == DBNull.Value ? null : value;
        }

        /// <summary>
        /// The items joined by commas; "" for no items.
        /// </summary>
        public static string ToCsv<T>(this IEnumerable<T> list)
        {
            return string.Join(",", list);
        }

        /// <summary>
        /// Splits on commas and converts each trimmed item; null or blank text gives no items.
        /// </summary>
        public static T[] CsvToArray<T>(this string csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
                return new T[0];
            return csv.Split(',').Select(x => (T)Convert.ChangeType(x.Trim(), typeof(T))).ToArray();
        }

        public static bool IsInt(this string text)
        {
            int value;
            return int.TryParse(text, out value);
        }

        /// <summary>
        /// Plain text of a questionnaire text: markup removed, entities decoded, white space
        /// collapsed.
        /// </summary>
        public static string FormatText(this string text)
        {
            var plain = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
            return Regex.Replace(plain, @"\s+", " ").Trim();
        }

        public static string[] Split(this string text, string separator)
        {
            return text.Split(new[] { separator }, StringSplitOptions.None);
        }

        /// <summary>
        /// The value of the key, or the default when the key is absent.
        /// </summary>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        public static List<string> GetColumns(this IDataReader reader)
        {
            return Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
        }

        /// <summary>
        /// The column's value as text; null for DBNull or a column the row lacks.
        /// </summary>
        public static string GetString(this DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column))
                return null;
            return row[column].DBNullToNull()?.ToString();
        }

        public static int GetInt(this DataRow row, string column)
        {
            return Convert.ToInt32(row[column]);
        }
    }

    public static class CustomConvert
    {
        /// <summary>
        /// Null, DBNull and BSON null give 0.
        /// </summary>
        public static double ToDouble(object value)
        {
            value = value.DBNullToNull();
            if (value == null || value is BsonNull)
                return 0;
            return Convert.ToDouble(value);
        }

        /// <summary>
        /// A date, or text that reads as one; null otherwise.
        /// </summary>
        public static DateTime? ToDateTimeOrNull(object value)
        {
            if (value is DateTime)
                return (DateTime)value;
            DateTime date;
            if (value != null && DateTime.TryParse(value.ToString(), out date))
                return date;
            return null;
        }
    }
}
