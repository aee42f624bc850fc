/*
 * Stores Quest records per survey in MongoDB and turns an authored Questionnaire into its expanded
 * form. FormatQuestionnaire first replaces each list reference in a question's choices, rows and
 * columns with that list's concrete items. It keeps references ending in #ITR_CODE# as
 * placeholders. ProcessLoops then copies each From..To range of questions once per visible item of
 * the loop's list. It reformats every clone with that item's code, so the placeholders resolve to
 * per-item lists. The order matters: ProcessLoops relies on FormatQuestion having kept the
 * placeholder entries with their List set, because CloneQuestion copies List.
 */
using Aldabex.Helpers;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Aldabex.PollStudio.DAL
{
    public class QuestionDAL
    {
        string _surveyCode;
        public static readonly string CollectionName = "Question";

        public readonly IMongoCollection<Quest> Collection;

        public QuestionDAL(string surveyCode)
        {
            _surveyCode = surveyCode;
            Collection = MongoDbUtil.GetCollection<Quest>(CollectionName, surveyCode);
        }

        public IMongoQueryable<Quest> GetQueryable()
        {
            IMongoQueryable<Quest> result = Collection.AsQueryable();
            return result;
        }

        public List<Quest> GetList()
        {
            // Loads every question and sorts by Order in memory rather than on the server.
            List<Quest> result = GetQueryable().ToList().OrderBy(x => x.Order).ToList();
            return result;
        }

        public Dictionary<string, Quest> GetDictionary()
        {
            var list = GetList();
            var result = new Dictionary<string, Quest>();
            foreach (var item in list)
            {
                // Dictionary.Add throws ArgumentException if two stored questions share a Code, so
                // GetDictionary, GetDetails and Save(List) all fail on duplicate codes.
                result.Add(item.Code, item);
            }
            return result;
        }

        public Quest GetDetails(string variableName)
        {
            var dictionary = GetDictionary();
            var result = dictionary.GetValue(variableName);
            return result;
        }

        public void Save(Quest quest)
        {
            // Matches the document whose _id equals the question's Code; the upsert inserts it
            // when no such document exists, otherwise the whole document is replaced.
            var filter = Builders<Quest>.Filter.Eq("_id", quest.Code);
            UpdateOptions options = new UpdateOptions();
            options.IsUpsert = true;
            Collection.ReplaceOne(filter, quest, options);
        }

        public void Save(List<Quest> questions)
        {
            // Splits the input by whether its Code is already stored: new questions are inserted
            // whole, existing ones get a partial update.
            var dict = GetDictionary();
            List<Quest> newQuestions = new List<Quest>();
            List<Quest> oldQuestions = new List<Quest>();
            foreach (var quest in questions)
            {
                if (dict.ContainsKey(quest.Code))
                    oldQuestions.Add(quest);
                else
                    newQuestions.Add(quest);
            }

            if (newQuestions.Count > 0)
            {
                Collection.InsertMany(newQuestions);   
            }

            if (oldQuestions.Count > 0)
            {
                List<WriteModel<Quest>> listWrites = new List<WriteModel<Quest>>(oldQuestions.Count());
                foreach (Quest entity in oldQuestions)
                {
                    // Only Text, Type, Mode, Direction and Order are overwritten for existing
                    // questions; any other stored fields keep their current values.
                    FilterDefinition<Quest> queryFilter = new FilterDefinitionBuilder<Quest>().Where(m => m.Code == entity.Code);

                    UpdateDefinition<Quest> queryUpd = new UpdateDefinitionBuilder<Quest>()
                        .Set(m => m.Text, entity.Text)
                        .Set(m => m.Type, entity.Type)
                        .Set(m => m.Mode, entity.Mode)
                        .Set(m => m.Direction, entity.Direction)
                        .Set(m => m.Order, entity.Order);

                    listWrites.Add(new UpdateOneModel<Quest>(queryFilter, queryUpd) { IsUpsert = true });
                }
                // All updates go in one bulk request; the earlier InsertMany is a separate
                // request, so a failure here leaves the inserts in place.
                Collection.BulkWrite(listWrites);
            }

        }

        public void Import(string path, string transId)
        {
            try
            {
                // Reads the "Questions" sheet of the spreadsheet at path into a DataTable with
                // CODE, TEXT and TYPE columns.
                var dt = AsposeUtil.GetDataTableFromExcel(path, "Questions");
                var oldQuestions = GetList();
                List<Quest> newQuestions = new List<Quest>();

                // Rows whose CODE matches a stored question under EqualsIgnoreCase are skipped, so
                // re-importing the same sheet adds only the new codes.
                var rows = dt.Rows.Cast<DataRow>().Where(drow => !oldQuestions.Any(y => y.Code.EqualsIgnoreCase(drow.GetString("CODE")))).ToList();

                int n = 0;
                rows.ForEach(drow =>
                {
                    // Order restarts at 1 in sheet order for the imported rows: three new rows get
                    // Order 1, 2, 3 whatever the existing questions' orders are.
                    var o = new Quest
                    {
                        Code = drow.GetString("CODE"),
                        Text = drow.GetString("TEXT"),
                        Type = drow.GetString("TYPE"),
                        Order = ++n,
                        TransId = transId
                    };
                    newQuestions.Add(o);

                });

                if (newQuestions.Count > 0)
                {
                    Collection.InsertMany(newQuestions);
                }
            }
            catch (Exception)
            {
                // On failure deletes every question tagged with this transId and rethrows, so a
                // partly inserted batch is removed.
                BsonDocument filter = new BsonDocument
                {
                    { "TransId", transId }
                };
                Collection.DeleteMany(filter);
                throw;
            }
        }

        public static void FormatQuestionnaire(Questionnaire questionnaire)
        {
            // Every top-level question is formatted with no itrCode, which leaves #ITR_CODE#
            // references as placeholders for ProcessLoops.
            for (int i = 0; i < questionnaire.Questions.Count; i++)
            {
                FormatQuestion(questionnaire.Questions[i], questionnaire);
            }

            ProcessLoops(questionnaire);
        }

        public static void FormatQuestion(Question quest, Questionnaire questionnaire, string itrCode = null)
        {
            // Dartboard questions are forced to row direction whatever was authored.
            if (quest.Type == QuestionTypeConst.DARTBOARD)
                quest.Direction = GridQuestionDirectionConst.ROW;

            if (quest.Choices != null)
            {
                quest.Choices = BuildChoiceRowCols(quest.Choices, questionnaire, itrCode);
            }

            if (quest.Rows != null)
            {
                quest.Rows = BuildChoiceRowCols(quest.Rows, questionnaire, itrCode);
             }

            if (quest.Columns != null)
            {
                quest.Columns = BuildChoiceRowCols(quest.Columns, questionnaire, itrCode);
            }
        }

        /// <summary>
        /// Returns a new list in which each entry naming a List is replaced by that list's items,
        /// while plain entries are copied. Nested sub-choices are then expanded the same way.
        /// Throws CustomException when a named list is not in questionnaire.Lists.
        /// </summary>
        public static List<ChoiceRowCol> BuildChoiceRowCols(List<ChoiceRowCol> list, Questionnaire questionnaire, string itrCode = null)
        {
            List<ChoiceRowCol> choices = new List<ChoiceRowCol>();

            foreach (ChoiceRowCol choice in list)
            {
                if (choice.List != null)
                {
                    // Without an itrCode the placeholder entry is kept unresolved, carrying only
                    // List, Type and Mode, so a later call with an item code can resolve it.
                    if (choice.List.EndsWith("#ITR_CODE#"))
                    {
                        if (itrCode != null)
                        {
                            // This changes the caller's choice object, not a copy. Loop questions
                            // reach this point only as clones, and list entries as copies, so each
                            // loop item gets its own list name.
                            choice.List = choice.List.Replace("#ITR_CODE#", itrCode);
                        }
                        else
                        {
                            choices.Add(new ChoiceRowCol { List = choice.List, Type = choice.Type, Mode = choice.Mode });
                            continue;
                        }
                    }

                    // A list's items take the referencing entry's Type, while Mode, Cells, Other
                    // and Exclusive come from the item itself.
                    var ls = questionnaire.Lists.FirstOrDefault(x => x.Code == choice.List);
                    if (ls != null)
                    {
                        foreach (var ch in ls.Choices)
                        {
                            // An item that itself names a list is wrapped in a fresh one-entry
                            // list and expanded recursively, so its items are spliced in place of
                            // it.
                            if (ch.List != null)
                            {
                                List<ChoiceRowCol> chList = new List<ChoiceRowCol>();
                                chList.Add(new ChoiceRowCol { List = ch.List, Type = ch.Type, Mode = ch.Mode });
                                var cs = BuildChoiceRowCols(chList, questionnaire, itrCode);
                                choices.AddRange(cs);
                            }
                            else
                            choices.Add(new ChoiceRowCol
                            {
                                Code = ch.Code,
                                Text = ch.Text,
                                Type = choice.Type,
                                Mode = ch.Mode,
                                Cells = ch.Cells,
                                Other = ch.Other,
                                Exclusive = ch.Exclusive
                            });
                        }
                    }
                    else
                        throw new CustomException("List " + choice.List + " does not exist");
                }
                else
                    choices.Add(new ChoiceRowCol
                    {
                        Code = choice.Code,
                        Text = choice.Text,
                        Type = choice.Type,
                        Mode = choice.Mode,
                        Cells = choice.Cells,
                        Choices = choice.Choices,
                        Other = choice.Other,
                        Exclusive = choice.Exclusive
                    });

            }

            // The second pass expands each result's own Choices, so lists referenced by
            // sub-choices are resolved too.
            foreach (ChoiceRowCol choice in choices)
            {
                if (choice.Choices != null)
                    choice.Choices = BuildChoiceRowCols(choice.Choices, questionnaire, itrCode);
            }

            return choices;
        }

        /// <summary>
        /// Runs loops in declaration order. Each loop's clones are appended to
        /// questionnaire.Questions, so a later loop's range can include clones made by an earlier
        /// one.
        /// </summary>
        public static void ProcessLoops(Questionnaire questionnaire)
        {
            var loops = questionnaire.Loops;
            if (loops == null)
                return;

            for (int i = 0; i < questionnaire.Loops.Count; i++)
            {
                var loop = loops[i];
                ReusableList ls = questionnaire.Lists.FirstOrDefault(x => x.Code == loop.List);
                if (ls == null)
                    throw new CustomException("List " + loop.List + " does not exist");
                // Items flagged Hidden are left out, so they produce no copies.
                var choices = ls.Choices.Where(x => x.Hidden != true).ToList();

                List<Question> questions = new List<Question>();

                int startIndex = -1;

                // Collects questions from the one coded From up to and including the one coded To.
                // If From is missing, nothing is collected. If To is missing, the range runs to
                // the end.
                for (int j = 0; j < questionnaire.Questions.Count; j++)
                {
                    Question question = questionnaire.Questions[j];

                    if (startIndex == -1 && loop.From == question.Code)
                        startIndex = j;

                    // Meeting To before From means the pair is reversed; the message numbers loops
                    // from 1.
                    if (startIndex == -1 && loop.To == question.Code)
                        throw new CustomException("Invalid loop " + (i + 1) + ". From and To should be reveresed");

                    if (startIndex == -1)
                        continue;

                    questions.Add(question);

                    if (loop.To == question.Code)
                    {
                        break;
                    }
                }

                var newQuestions = new List<Question>();

                // Copies are grouped by item. For range Q2..Q4 and items A, B, the clones come out
                // in the order Q2, Q3 and Q4 for A, then Q2, Q3 and Q4 for B.
                for (int j = 0; j < choices.Count; j++)
                {
                    ChoiceRowCol choice = choices[j];

                    for (int k = 0; k < questions.Count; k++)
                    {
                        Question question = questions[k];

                        var newQuestion = CloneQuestion(question);
                        // CloneQuestion does not copy Code, so the new code starts from the
                        // clone's default Code, followed by the source code, "x" and the item
                        // code.
                        newQuestion.Code = newQuestion.Code + question.Code + "x" + choice.Code;

                        // Passing the item code makes #ITR_CODE# references in the clone resolve
                        // to that item's list.
                        FormatQuestion(newQuestion, questionnaire, choice.Code);

                        newQuestions.Add(newQuestion);
                    }

                }

                // The originals in the range are removed from the questionnaire; their clones are
                // added at the end of the question list, not where the range stood.
                while (questions.Count > 0)
                {
                    questionnaire.Questions.Remove(questions[0]);
                    questions.Remove(questions[0]);
                }
                questionnaire.Questions.AddRange(newQuestions);
            }
        }

        /// <summary>
        /// Copies only Type, Mode and Direction plus deep copies of Choices, Rows and Columns;
        /// every other property keeps the default of a new Question.
        /// </summary>
        public static Question CloneQuestion(Question questToClone)
        {
            Question newq = new Question();
            newq.Type = questToClone.Type;
            newq.Mode = questToClone.Mode;
            newq.Direction = questToClone.Direction;

            if (questToClone.Choices != null)
            {
                newq.Choices = CloneChoices(questToClone.Choices);
            }
            if (questToClone.Rows != null)
            {
                newq.Rows = CloneChoices(questToClone.Rows);
            }
            if (questToClone.Columns != null)
            {
                newq.Columns = CloneChoices(questToClone.Columns);
            }
            return newq;
        }

        /// <summary>
        /// Copies each choice, its text and its sub-choices, and gives it new Cell objects holding
        /// only each cell's code. This keeps clones from sharing lists with the source question.
        /// </summary>
        public static List<ChoiceRowCol> CloneChoices(List<ChoiceRowCol> choices)
        {
            List<ChoiceRowCol> newChoices = new List<ChoiceRowCol>();
            for (int i = 0; i < choices.Count; i++)
            {
                ChoiceRowCol crc = choices[i];

                ChoiceRowCol newcrc = new ChoiceRowCol();
                newcrc.Code = crc.Code;
                newcrc.Text = crc.Text;
                newcrc.Mode = crc.Mode;
                newcrc.Type = crc.Type;
                newcrc.List = crc.List;
                newcrc.Other = crc.Other;
                newcrc.Exclusive = crc.Exclusive;
                if (crc.Choices != null)
                    newcrc.Choices = CloneChoices(crc.Choices);

                newChoices.Add(newcrc);

                if (choices[i].Cells != null)
                {
                    newcrc.Cells = new List<Cell>();

                    for (int j = 0; j < choices[i].Cells.Count; j++)
                    {
                        Cell cell = choices[i].Cells[j];
                        Cell newCell = new Cell();
                        newCell.Code = cell.Code;
                        newcrc.Cells.Add(newCell);
                    }
                }
            }

            return newChoices;
        }

    }
}
