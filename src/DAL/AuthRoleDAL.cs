/*
 * Reads and writes role documents in the AuthRole MongoDB collection. Each static method resolves
 * the collection again, so the class holds no state between calls. Query and full-list reads go
 * through CrudDAL, while single-role reads and saves call the driver directly.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class AuthRoleDAL
    {
        public static readonly string CollectionName = "AuthRole";

        public static IMongoQueryable<AuthRole> GetQueryable()
        {
            var dal = new CrudDAL<AuthRole>(CollectionName);
            return dal.GetQueryable();
        }

        public static List<AuthRole> GetList()
        {
            var dal = new CrudDAL<AuthRole>(CollectionName);
            return dal.GetList();
        }

        public static AuthRole GetDetails(string code)
        {
            var collection = MongoDbUtil.GetCollection<AuthRole>(CollectionName);
            // Matches on the document _id; FirstOrDefault yields null when no role has that code.
            AuthRole role = collection.Find(Builders<AuthRole>.Filter.Eq("_id", code)).FirstOrDefault();

            return role;
        }

        public static void Save(AuthRole role)
        {
            var collection = MongoDbUtil.GetCollection<AuthRole>(CollectionName);
            // This is an upsert on _id. An existing role is replaced as a whole document, and if
            // none has that Id the role is inserted.
            collection.ReplaceOne(                        
                filter: Builders<AuthRole>.Filter.Eq("_id", role.Id),
                options: new UpdateOptions() { IsUpsert = true },
                replacement: role);

        }

    }
}
