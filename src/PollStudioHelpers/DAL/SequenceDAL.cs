/*
 * Keeps named counters in a per-survey MongoDB collection and hands out the next number for a
 * name, starting at 1.
 */
using MongoDB.Driver;
using System;
using Aldabex.PollStudio.Helpers;
using PollStudioHelpers.Models;

namespace PollStudioHelpers.DAL
{
    public class SequenceDAL
    {
        public static readonly string CollectionName = "Sequence";
        public readonly IMongoCollection<Sequence> Collection;

        public SequenceDAL(string surveyCode)
        {
            Collection = MongoDbUtil.GetCollection<Sequence>(CollectionName, surveyCode);
        }

        public void Insert(Sequence seq)
        {
            Collection.InsertOne(seq);
        }

   

        internal int GetNextSequenceValue(string sequenceName)
        {
            var builder = Builders<Sequence>.Filter;
            var filter = builder.Eq(a => a.Name, sequenceName);
            var updater = Builders<Sequence>.Update.Inc(a => a.Value, 1L);
            // By default FindOneAndUpdate returns the document as it was before the increment, so
            // a stored 5 is returned as 5 and left at 6.
            var counter = Collection.FindOneAndUpdate(filter, updater);
            if (counter != null)
            {
                return (Int32)counter.Value;
            }
            else
            {

                // On first use it stores 2 and returns 1, so the next call returns 2.
                var counter1 = new Sequence() { Name = sequenceName, Value = 2L };
                Collection.InsertOne(counter1);
                return 1;
            }
        }
  
    }
}
