/*
 * Inserts and queries OTP log records. The collection is resolved from the survey code when the
 * instance is built, so each instance stays bound to that one survey.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Linq;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    public class OtpLogDAL
    {
        public static readonly string CollectionName = "OtpLog";
        public readonly IMongoCollection<OtpLog> Collection;

        public OtpLogDAL(string surveyCode)
        {
            Collection = MongoDbUtil.GetCollection<OtpLog>(CollectionName, surveyCode);
        }

        public IMongoQueryable<OtpLog> GetQueryable()
        {
            return Collection.AsQueryable();
        }

        public void Insert(OtpLog log)
        {
            // Assigns a new GUID string only when no Id is set, so an Id supplied by the caller is
            // kept.
            if (string.IsNullOrEmpty(log.Id))
                log.Id = Guid.NewGuid().ToString();
            Collection.InsertOne(log);
        }

    }
}
