using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace PollStudioHelpers.Models
{
    /// <summary>
    /// A named counter; Value is the next number SequenceDAL hands out.
    /// </summary>
    public class Sequence
    {
        [BsonId]
        public ObjectId Id { get; set; }
        public string Name { get; set; }
        public long Value { get; set; }
    }
}
