/*
 * Survey document keyed in MongoDB by Code, holding its questionnaire and translations inside it.
 */
using Aldabex.PollStudio.Models;
using MongoDB.Bson.Serialization.Attributes;
using System;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
    public class Survey
    {
        [BsonId]
        public string Code { get; set; }
        public string Title { get; set; }
        public SurveyType Type { get; set; }
        public string ClientId { get; set; }
        public DateTime? ExpiresOn { get; set; }
        /// <summary>
        /// Starts at 5.5 for a new object; a stored value, including null, replaces it.
        /// </summary>
        public decimal? TimezoneOffset { get; set; } = 5.5m;
        public string ActivatedQuestion { get; set; }
        public string Session { get; set; }
        public Questionnaire Questionnaire { get; set; }
        public List<Translation> Translations { get; set; }
        public IdName CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public IdName LastModifiedBy { get; set; }
        public DateTime? LastModifiedOn { get; set; }
    }
}
