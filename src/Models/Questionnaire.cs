/*
 * Holds a survey's full definition as lists of languages, questions, lists, loops and other parts,
 * and indexes the questions by code.
 */
using System;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Models
{
    public class Questionnaire
    {
        public SurveyConfig Config { get; set; }
        public List<Language> Languages { get; set; }
        public List<string> CssRules { get; set; }
        public List<string> Includes { get; set; }
        public List<Question> Questions { get; set; }
        public List<ReusableList> Lists { get; set; }
        public List<Disposition> Dispositions { get; set; }
        public List<Loop> Loops { get; set; }
        public List<Session> Sessions { get; set; }

        /// <summary>
        /// Throws "Duplicate question code X" on a repeated code, found by matching the Add error's
        /// message text; other errors, such as a null code, are rethrown unchanged. Questions must
        /// not be null.
        /// </summary>
        public Dictionary<string, Question> GetQuestionMap()
        {
            var dict = new Dictionary<string, Question>();
            Questions.ForEach(quest =>
            {
                try
                {
                    dict.Add(quest.Code, quest);
                }
                catch(Exception e)
                {
                    if(e.Message.Contains("same key has already been added"))
                    {
                        throw new Exception("Duplicate question code " + quest.Code);
                    }
                    else
                    {
                        throw;
                    }                    
                }
            });
            return dict;
        }
    }
}
