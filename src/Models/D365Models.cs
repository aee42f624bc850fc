/*
 * Plain data shapes: a question ordering entry for a survey, a numbered disposition with text and
 * action, and a code/value record keyed by an integer id.
 */
using Aldabex.PollStudio.Models;
using System;

namespace Aldabex.PollStudio.Models
{
    public class Conlist
    {
        public string questCode { get; set; }
        public string ordering { get; set; }
        public int uniqueid { get; set; }
        public string surveyCode { get; set; }
    }
    public class Disposition
    {
        public int Code { get; set; }
        public string Text { get; set; }
        public Nullable<bool> Other { get; set; }
        public string Action { get; set; }
    }
    public class ExternalData
    {
        /// <summary>
        /// Stored as the document _id, so each record needs a unique Id.
        /// </summary>
        [MongoDB.Bson.Serialization.Attributes.BsonId]
        public int Id { get; set; }

        public string Code { get; set; }
        public string Value { get; set; }

      
    }
}
