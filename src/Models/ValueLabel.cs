/*
 * A numeric value with label, colour, order and optional quota; stored fields this class lacks are
 * skipped when reading.
 */
using MongoDB.Bson.Serialization.Attributes;
namespace Aldabex.PollStudio.Models
{
    [BsonIgnoreExtraElements]
    public class ValueLabel
    {
        public int Value { get; set; }
        public string Label { get; set; }
        public string Color { get; set; }
        public int Order { get; set; }
        public int? Quota { get; set; }
        public bool? Deleted { get; set; }
        public string TransId { get; set; }
    }
}
