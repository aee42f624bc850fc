/*
 * One translated Text in a Language for a Field, tagged by Type, Code, ParentType and ParentCode,
 * with Id as its MongoDB _id.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Aldabex.PollStudio.Models
{
    public class Translation
    {
        [BsonId]
        public string Id { get; set; }
        public string ParentType { get; set; }
        public string ParentCode { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }
        public string Field { get; set; }
        public string Language { get; set; }
        public string Text { get; set; }
        public string SectionName { get; set; }

    }
}
