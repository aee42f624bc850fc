/*
 * Stores refresh tokens in the AuthRefreshToken collection under their _id. GetDetails finds a
 * token by that id, FindByUserId returns the first token for a user, and RemoveExpired deletes
 * every token whose ExpiresOn is earlier than the current UTC time.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using System;
using System.Linq;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class AuthRefreshTokenDAL
    {
        public static readonly string CollectionName = "AuthRefreshToken";

        public static void Insert(AuthRefreshToken token)
        {
            var dal = new CrudDAL<AuthRefreshToken>(AuthRefreshTokenDAL.CollectionName);
            dal.Insert(token);
        }

        public static void Update(AuthRefreshToken token)
        {
            var col = MongoDbUtil.GetCollection<AuthRefreshToken>(CollectionName);
            // Replaces without upsert, so a token whose id is not stored changes nothing.
            col.ReplaceOne(Builders<AuthRefreshToken>.Filter.Eq("_id", token.Id), token);
        }

        public static void RemoveExpired()
        {
            var col = MongoDbUtil.GetCollection<AuthRefreshToken>(CollectionName);
            // Compared against UTC, so ExpiresOn is expected to be stored in UTC.
            col.DeleteMany(Builders<AuthRefreshToken>.Filter.Lt("ExpiresOn", DateTime.UtcNow));
        }

        public static AuthRefreshToken GetDetails(string code)
        {
            var col = MongoDbUtil.Db.GetCollection<AuthRefreshToken>(CollectionName);
            var entity = col.Find(Builders<AuthRefreshToken>.Filter.Eq("_id", code), null)
             .FirstOrDefault();
            return entity;
        }

        public static AuthRefreshToken FindByUserId(string userId)
        {
            var col = MongoDbUtil.Db.GetCollection<AuthRefreshToken>(CollectionName);
            // When a user has several tokens, no sort is given, so which one comes back is not
            // fixed.
            var entity = col.Find(Builders<AuthRefreshToken>.Filter.Eq("UserId", userId), null)
             .FirstOrDefault();
            return entity;
        }

    }
}
