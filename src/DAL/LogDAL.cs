/*
 * Persists Log entries to the Log collection. Both Save overloads catch any database error and
 * write the entry's message and stack trace, plus the exception, to the log4net logger named
 * PollStudio instead, so a failure to log never reaches the caller.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using log4net;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class LogDAL
    {
        public static readonly string CollectionName = "Log";

        public IMongoQueryable<Log> GetQueryable()
        {

            var entities = (new CrudDAL<Log>(CollectionName))
              .GetQueryable();

            return entities;
        }

        /// <summary>
        /// Gives an entry without an id a new GUID and upserts by _id.
        /// </summary>
        public void Save(Log log)
        {
            try
            {
                if (string.IsNullOrEmpty(log.Id))
                    log.Id = Guid.NewGuid().ToString();

                var col = MongoDbUtil.GetCollection<Log>(CollectionName);

                col.ReplaceOne(Builders<Log>.Filter.Eq("_id", log.Id),
                     log,
                     new UpdateOptions { IsUpsert = true });
            } catch (Exception ex)
            {
                ILog logger = LogManager.GetLogger("PollStudio");
                logger.Error(log.Message + "----" + log.StackTrace);
                logger.Error("Error", ex);
            }
        }

        public void Save(List<Log> logs)
        {
            try
            {
                var col = MongoDbUtil.GetCollection<Log>(CollectionName);
                
                // Entries are inserted with their ids as given; unlike the single Save, no GUID is
                // assigned here.
                col.InsertMany(logs);
            }
            catch (Exception ex)
            {
                ILog logger = LogManager.GetLogger("PollStudio");
                // Every entry in the batch goes to log4net, including any the database may have
                // stored before the failure.
                logs.ForEach(log =>
                {
                    logger.Error(log.Message + "----" + log.StackTrace);
                });
                
                logger.Error("Error", ex);
            }

        }
    }
}
