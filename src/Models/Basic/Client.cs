/*
 * Client document stored in MongoDB, with Id as its _id.
 */
using MongoDB.Bson.Serialization.Attributes;
using System;

namespace Aldabex.PollStudio.Models.Basic
{
    public class Client
    {
        [BsonId]
        public string Id { get; set; }

        public string Name { get; set; }

        public DateTime CreatedOn { get; set; }
    }
}
