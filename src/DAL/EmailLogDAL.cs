/*
 * Writes and queries email log entries in the EmailLog collection. Save gives a log without an id
 * a new GUID and upserts by _id, so saving the same object twice updates one document.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class EmailLogDAL
    {
        public static readonly string CollectionName = "EmailLog"; 

        public static IMongoQueryable<EmailLog> GetQueryable()
        {
            var entities = (new CrudDAL<EmailLog>(CollectionName))
              .GetQueryable();

            return entities;
        }

        public static void Save(EmailLog log)
        {
            if (string.IsNullOrEmpty(log.Id))
                log.Id = Guid.NewGuid().ToString();

            var col = MongoDbUtil.GetCollection<EmailLog>(CollectionName);

            col.ReplaceOne(Builders<EmailLog>.Filter.Eq("_id", log.Id),
                 log,
                 new UpdateOptions { IsUpsert = true });
        }
    }
}
