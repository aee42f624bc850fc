/*
 * Extension helpers for Web API error responses and for reading fields out of BSON documents. The
 * Throw methods never return: each builds an error response from the request and raises
 * HttpResponseException, which Web API sends as that HTTP response. The BSON readers treat a
 * missing key and an explicit BsonNull the same way, returning null, zero, an empty string or
 * default(T) instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using MongoDB.Bson;
using Aldabex.PollStudio.Models;
using Aldabex.Helpers;
using System.Security.Claims;
using System.Linq;
using System.Linq.Expressions;
using System.Web;

namespace Aldabex.PollStudio.Helpers
{
    public static class ProjectExtensions
    {
        

        public static void ThrowResponseException(this HttpRequestMessage request, HttpStatusCode statusCode, string message)
        {
            // CreateErrorResponse needs the request's Web API configuration to format the message
            // body.
            var response = request.CreateErrorResponse(statusCode, message);
            throw new HttpResponseException(response);
        }

        public static void ThrowNotFoundException(this HttpRequestMessage request, string message)
        {
            request.ThrowResponseException(HttpStatusCode.NotFound, message);
        }

        public static void ThrowBadRequestException(this HttpRequestMessage request, string message)
        {
            request.ThrowResponseException(HttpStatusCode.BadRequest, message);
        }

        public static BsonValue GetValueOrNull(this BsonDocument doc, string key)
        {
            BsonValue val;
            // A stored BsonNull is reported as a C# null, just like an absent key.
            if (!doc.TryGetValue(key, out val) || val == BsonNull.Value)
                return null;
            return val;
        }

        public static string GetString(this BsonDocument doc, string key)
        {
            BsonValue val;
            if (!doc.TryGetValue(key, out val) || val == BsonNull.Value)
                return null;
            // For a string value this is its text; for other types, such as numbers, it is the
            // BSON value's own text form.
            return val.ToString();
        }

        public static bool IsNullOrEmpty(this BsonValue val)
        {
            // Covers both a C# null, as returned by GetValueOrNull, and a stored BsonNull.
            return val == null || val == BsonNull.Value;
        }

        public static Dictionary<string, double> ToStringDoubleDictionary(this BsonDocument doc)
        {
            var dic = new Dictionary<string, double>();
            foreach(var name in doc.Names)
            {
                // Each field becomes one entry; a value that cannot become a double makes the
                // whole conversion fail.
                dic.Add(name, CustomConvert.ToDouble(doc[name]));
            }
            return dic;
        }

        public static T GetValue<T>(this BsonDocument doc, string key)
        {
            // Only this reader accepts a null document; the others call TryGetValue on it and
            // throw NullReferenceException.
            if (doc == null)
                return default(T);
            BsonValue val;
            if (!doc.TryGetValue(key, out val) || BsonNull.Value == val)
                return default(T);
            // Converts through BsonValue's IConvertible support, so GetValue<int> on a stored 5
            // gives 5, while a type with no conversion throws.
            return (T)Convert.ChangeType(val, typeof(T));
        }

        public static int? GetIntOrNull(this BsonDocument doc, string key)
        {
            BsonValue val;
            if (!doc.TryGetValue(key, out val) || BsonNull.Value == val)
                return null;
            return System.Convert.ToInt32(val);
        }

        public static int GetIntOrZero(this BsonDocument doc, string key)
        {
            BsonValue val;
            // Absent and null both read as 0, so they cannot be told apart from a stored zero.
            if (!doc.TryGetValue(key, out val) || BsonNull.Value == val)
                return 0;
            return System.Convert.ToInt32(val);   
        }


        /// <summary>
        /// The document's values in field order, each converted to T.
        /// </summary>
        public static T[] ToArray<T>(this BsonDocument doc)
        {
            return doc.Values.Select(x => (T)Convert.ChangeType(x, typeof(T))).ToArray();
        }

        public static string GetStringOrEmpty(this BsonDocument doc, string key)
        {
            // Null from GetString, for a missing or null field, becomes "".
            var value = doc.GetString(key);
            if (value == null)
                return "";
            return value;
        }
    }
}
