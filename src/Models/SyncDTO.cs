/*
 * A survey code with questions keyed by string, the shape GetQuestionMap returns.
 */
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
    public class SyncDTO
    {
        public string SurveyCode {get; set;}
        public Dictionary<string, Question> Questions { get; set; }
    }
}
