/*
 * Wraps one MongoDB collection, resolved once in the constructor, and offers queryable, full-list
 * and insert access to it. The static data-access classes create a new instance for each call.
 */
using Aldabex.PollStudio.Helpers;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class CrudDAL<T> where T : class
    {
        private string _collectionName;
        private IMongoCollection<T> _collection;

        public CrudDAL(string collectionName)
        {
            _collectionName = collectionName;
            _collection = MongoDbUtil.GetCollection<T>(collectionName);
        }

        public IMongoQueryable<T> GetQueryable()
        {
            // The query is deferred and runs only when it is enumerated.
            return _collection.AsQueryable();
        }

        public List<T> GetList()
        {
            // Loads every document in the collection into memory, with no filter or paging.
            return _collection.AsQueryable().ToList();
        }

        public void Insert(T record)
        {
            _collection.InsertOne(record);
        }

        public void Insert(List<T> records)
        {
            _collection.InsertMany(records);
        }

    }
}
