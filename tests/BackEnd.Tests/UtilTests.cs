/*
 * Tests the Helpers utilities and models directly, with no database or running server: hashing,
 * filter-string parsing, HTTP error replies, exception wrapping, null-tolerant BSON readers, and
 * the DTable and KeyValueList lookups. Each test builds its own small input, so the tests share no
 * state.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using Xunit;

namespace BackEnd.Tests
{
    public class UtilTests
    {
        [Fact]
        public void GetHash_GivesBase64OfSha256()
        {
            // Compares the hash against a fixed expected string, so any change to the hash
            // algorithm or its encoding fails this test.
            Assert.Equal("LPJNul+wow4m6DsqxbninhsWHlwfp0JecwQzYpOLmCQ=", Util.GetHash("hello"));
        }

        [Fact]
        public void GetFilters_KeepsIncludedKeysAndRejoinsAColonInAValue()
        {
            // Only the listed keys are kept, "other" is dropped, and the expected result shows
            // that "blank:" (empty value) and "lonely" (no colon) give no entry, while "t:10:30"
            // keeps everything after its first colon.
            var filters = Util.GetFilters("respIdFrom:3; t:10:30; other:x; blank:; lonely", "respIdFrom", "t", "blank", "lonely");

            Assert.Equal(new Dictionary<string, string> { { "respIdFrom", "3" }, { "t", "10:30" } }, filters);
        }

        [Fact]
        public void ThrowBadRequestException_ThrowsA400ReplyCarryingTheMessage()
        {
            var request = new HttpRequestMessage();
            // The request needs an HttpConfiguration before an error reply can be built from it.
            request.SetConfiguration(new HttpConfiguration());

            var ex = Assert.Throws<HttpResponseException>(() => request.ThrowBadRequestException("bad survey code"));

            Assert.Equal(HttpStatusCode.BadRequest, ex.Response.StatusCode);
            Assert.Contains("bad survey code", ex.Response.Content.ReadAsStringAsync().Result);
            // The not-found helper follows the same pattern but sets a 404 status.
            Assert.Equal(HttpStatusCode.NotFound, Assert.Throws<HttpResponseException>(() => request.ThrowNotFoundException("no survey")).Response.StatusCode);
        }

        [Fact]
        public void CustomException_ShowsItsCauseAsAPlainException()
        {
            var cause = new System.InvalidOperationException("cause");

            // The exception is held as System.Exception, so its cause is read through the base
            // type's InnerException.
            System.Exception ex = new CustomException("Error while updating schema", cause);

            Assert.Same(cause, ex.InnerException);
        }

        [Fact]
        public void BsonReaders_GiveNullOrDefaultForMissingAndNullFields()
        {
            var doc = new BsonDocument { { "a", 5 }, { "n", BsonNull.Value } };

            Assert.Equal(5, doc.GetIntOrNull("a"));
            // A field that holds BSON null and a field that is missing both give null.
            Assert.Null(doc.GetIntOrNull("n"));
            Assert.Null(doc.GetIntOrNull("missing"));
            Assert.Equal(0, doc.GetIntOrZero("n"));
            Assert.Equal("", doc.GetStringOrEmpty("missing"));
            Assert.Equal("5", doc.GetString("a"));
            Assert.Equal(5L, doc.GetValue<long>("a"));
            Assert.Null(doc.GetValue<string>("n"));
            // The int 2 in "y" is read back as the double 2.0.
            Assert.Equal(new Dictionary<string, double> { { "x", 1.5 }, { "y", 2 } }, new BsonDocument { { "x", 1.5 }, { "y", 2 } }.ToStringDoubleDictionary());
            Assert.Equal(new[] { 5, 7 }, new BsonDocument { { "a", 5 }, { "b", 7 } }.ToArray<int>());
        }

        [Fact]
        public void DTableAndKeyValueList_ReadFieldsAndKeys()
        {
            var dt = new DTable { Fields = { "id", "city" } };
            dt.Data.Add(new List<object> { 1, "Pune" });
            dt.Data.Add(new List<object> { 2, "Pune" });

            Assert.Equal(new List<object> { "Pune", "Pune" }, dt.GetSingleFieldData("city"));
            Assert.Null(dt.GetSingleFieldData("missing"));
            // The two rows share "Pune", so the distinct list holds one value.
            Assert.Equal(new List<object> { "Pune" }, dt.GetDistinct("city"));
            Assert.Equal(new object[] { 1, 2 }, dt.GetDistinctDict("id").Keys);

            var list = new KeyValueList<string, string>();
            list.Add("Start", "2024-01-31");
            // Keys match without regard to case: "Start" is found as "start" and "START".
            Assert.Equal("2024-01-31", list.GetValue("start"));
            Assert.Equal(new System.DateTime(2024, 1, 31), list.GetDateTimeOrNull("START"));
            Assert.Null(list.GetDateTimeOrNull("end"));
            list.Remove("Start");
            // After Remove, a lookup gives null and does not throw.
            Assert.Null(list.GetValue("Start"));
        }
    }
}
