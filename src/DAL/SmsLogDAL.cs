/*
 * Queries and saves SMS log records in the SmsLog collection through static methods that resolve
 * the collection on each call.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class SmsLogDAL
    {
        public static readonly string CollectionName = "SmsLog";

        public static IMongoQueryable<SmsLog> GetQueryable()
        {
            var dal = new CrudDAL<SmsLog>(CollectionName);
            return dal.GetQueryable();
        }

        public static void Save(SmsLog log)
        {
            // A log without an Id gets a fresh GUID, so the upsert below inserts it as a new
            // document. A log that already has an Id replaces the stored document with that _id.
            if (string.IsNullOrEmpty(log.Id))
                log.Id = Guid.NewGuid().ToString();
            var collection = MongoDbUtil.GetCollection<SmsLog>(CollectionName);
            collection.ReplaceOne(
                filter: Builders<SmsLog>.Filter.Eq("_id", log.Id),
                options: new UpdateOptions() { IsUpsert = true },
                replacement: log);

        }
    }
}
