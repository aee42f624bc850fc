using System.Configuration;
using MongoDB.Driver;

namespace Aldabex.PollStudio.Helpers
{
    /// <summary>
    /// One MongoClient for the process, on the "MongoDb" connection string of the host's config;
    /// the database is the one that the connection string names.
    /// </summary>
    public static class MongoDbUtil
    {
        public static readonly string ConStringName = "MongoDb";

        private static readonly MongoUrl _url = new MongoUrl(ConfigurationManager.ConnectionStrings[ConStringName].ConnectionString);
        private static readonly MongoClient _client = new MongoClient(_url);

        public static IMongoDatabase Db
        {
            get { return _client.GetDatabase(_url.DatabaseName); }
        }

        public static IMongoCollection<T> GetCollection<T>(string name)
        {
            return Db.GetCollection<T>(name);
        }

        /// <summary>
        /// A survey's own collection of that name, kept apart from other surveys' as
        /// "name_surveyCode".
        /// </summary>
        public static IMongoCollection<T> GetCollection<T>(string name, string surveyCode)
        {
            return GetCollection<T>(string.IsNullOrEmpty(surveyCode) ? name : name + "_" + surveyCode);
        }

        /// <summary>
        /// A sheet header as a field name: MongoDB allows no "." in it and no leading "$".
        /// </summary>
        public static string FormatColumnName(string header)
        {
            return header.Trim().Replace(".", "_").TrimStart('$');
        }
    }
}
