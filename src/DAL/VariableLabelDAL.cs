/*
 * Turns a survey's questionnaire into variable metadata stored as VariableLabel documents in a
 * per-survey MongoDB collection, and imports variables and value labels from Excel sheets.
 * GetPossibleVariables checks each question and derives variable names, labels, widths and value
 * labels from its choices, rows and columns. UpdateSchema checks for duplicate codes and names,
 * builds the whole list before writing anything, and then saves the system variables, the derived
 * variables and an ordered question list through QuestionDAL. AddVariableToList and AddValueLabel
 * both advance the instance field _displayOrder, so variables and value labels draw their Order
 * values from one running sequence.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using Aldabex.Helpers;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using System;
using System.Text.RegularExpressions;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace Aldabex.PollStudio.DAL
{
    public class VariableLabelDAL
    {
        /// <summary>
        /// Passed with the survey code to MongoDbUtil.GetCollection, so each instance works on the
        /// collection that call returns for its survey.
        /// </summary>
        public static readonly string CollectionName = "VariableLabel";
        private string _surveyCode;
        public readonly IMongoCollection<VariableLabel> Collection;
        public readonly List<SysVar> SysVars;


        /// <summary>
        /// Shared, never-reset sequence for Order values. For example, a single-select question
        /// with two choices gets Order 1, its value labels get 2 and 3, and the next variable gets
        /// 4. A second GetPossibleVariables call on the same instance continues from where the
        /// first stopped.
        /// </summary>
        int _displayOrder = 0;

        public VariableLabelDAL(string surveyCode)
        {
            _surveyCode = surveyCode;
            Collection = MongoDbUtil.GetCollection<VariableLabel>(CollectionName, surveyCode);
            // Eighteen system variables. The fourth argument is true only for the last six.
            // AddVersionedSysVars copies the entries whose Versioned is true, and AddSysVars saves
            // all of them.
            SysVars = new List<SysVar>
            {
                new SysVar("sys_resp_id", "Respondent Id", VariableTypeConst.NUMERIC, false),
                new SysVar("sys_uid", "Unique Identifier", VariableTypeConst.TEXT, false),
                new SysVar("sys_survey_status", "Survey Status", VariableTypeConst.NUMERIC, false),
                new SysVar("sys_version", "Version", VariableTypeConst.NUMERIC, false),
                new SysVar("sys_start_device", "Device Start DateTime", VariableTypeConst.DATE, false),
                new SysVar("sys_end_device", "Device End DateTime", VariableTypeConst.DATE, false),
                new SysVar("sys_start_date", "Device Start Date", VariableTypeConst.DATE, false),
                new SysVar("sys_end_date", "Device End Date", VariableTypeConst.DATE, false),
                new SysVar("sys_start_time", "Device Start Time", VariableTypeConst.DATE, false),
                new SysVar("sys_end_time", "Device End Time", VariableTypeConst.DATE, false),
                new SysVar("sys_elapsed_time", "Length Of Interview", VariableTypeConst.TEXT, false),
                new SysVar("sys_language", "Language", VariableTypeConst.TEXT, false),
                new SysVar("sys_user_id", "User Id", VariableTypeConst.TEXT,true),
                new SysVar("sys_last_quest", "Last Attempted Question", VariableTypeConst.TEXT,true),
                new SysVar("sys_disp", "Disposition Code", VariableTypeConst.NUMERIC, true),
                new SysVar("sys_restart_server", "Survey Restart Time- Server", VariableTypeConst.DATE,true),
                new SysVar("sys_close_server", "Survey Close Time- Server", VariableTypeConst.DATE,true),
                new SysVar("sys_synced_server", "Server Sync Date", VariableTypeConst.DATE,true)
            };


        }

        public IMongoQueryable<VariableLabel> GetQueryable()
        {
            return Collection.AsQueryable();
        }

        public List<VariableLabel> GetList()
        {
            // Reads the whole collection into memory and sorts it there. OrderBy is stable, so
            // entries with equal Order keep the order the query returned them in.
            var list = GetQueryable().ToList().OrderBy(x => x.Order).ToList();

            return list;
        }
        public Dictionary<string, VariableLabel> GetDictionary()
        {
            List<VariableLabel> list = GetList();

            var varLabelDict = new Dictionary<string, VariableLabel>();
            foreach (var variable in list)
            {
                // Dictionary.Add throws ArgumentException if two documents share a Name. Keys are
                // compared case-sensitively.
                varLabelDict.Add(variable.Name, variable);
            }
            return varLabelDict;
        }

        public VariableLabel GetDetails(string variableName)
        {
            // Builds the full dictionary on every call, so one lookup reads the whole collection.
            Dictionary<string, VariableLabel> variableDict = GetDictionary();
            return variableDict.GetValue(variableName);
        }

        public void Save(VariableLabel variable)
        {
            // Replaces the entire document whose _id equals the variable's Name, or inserts it if
            // there is none. This differs from the list overload, which sets only selected fields.
            Collection.ReplaceOne(
                Builders<VariableLabel>.Filter.Eq("_id", variable.Name),
                variable,
                new UpdateOptions { IsUpsert = true });
        }

        public void Save(List<VariableLabel> variables)
        {
            // An empty list returns before BulkWrite is called.
            if (variables.Count == 0) return;

            if (variables.Count > 0)
            {
                var bulkUpdates = new List<UpdateOneModel<VariableLabel>>(variables.Count());

                foreach (VariableLabel v in variables)
                {
                    // Each model matches on Name and sets ten listed fields, so other fields on an
                    // existing document are kept. On an upsert, MongoDB also copies the equality
                    // condition on Name into the inserted document.
                    var filter = new FilterDefinitionBuilder<VariableLabel>().Where(m => m.Name == v.Name);
                    var update = Builders<VariableLabel>.Update
                        .Set(m => m.Label, v.Label)
                        .Set(m => m.SpssLabel, v.SpssLabel)
                        .Set(m => m.QuestCode, v.QuestCode)
                        .Set(m => m.Type, v.Type)
                        .Set(m => m.Quota, v.Quota)
                        .Set(m => m.Width, v.Width)
                        .Set(m => m.Order, v.Order)
                        .Set(m => m.TransId, v.TransId)
                        .Set(m => m.Color, v.Color)
                        .Set(m => m.ValueLabels, v.ValueLabels);
                    var upsertOne = new UpdateOneModel<VariableLabel>(filter, update) { IsUpsert = true };
                    bulkUpdates.Add(upsertOne);
                }
                // All upserts go to the server in one BulkWrite call. With the driver's default
                // ordered mode, an error stops the writes that follow it.
                Collection.BulkWrite(bulkUpdates);
            }
        }

        /// <summary>
        /// Creates a copy of each versioned system variable for every version from 2 up to version
        /// - 1. For version 4, rounds 2 and 3 × 6 entries give 12 variables, such as sys_user_id_2
        /// and sys_user_id_3, with Order 100000 to 100011. A version of 2 or less produces an empty
        /// list, and Save returns without writing.
        /// </summary>
        public void AddVersionedSysVars(int version)
        {
            var list = new List<VariableLabel>();
            var versioned = SysVars.Where(x => x.Versioned);
            int order = 100000;
            for (int v = 2; v < version; v++)
            {
                // Copies are named "<name>_<v>" and, like AddVariableToList's "sys_" names, are
                // ordered after 99999, here by a running order that starts at 100000.
                list.AddRange(versioned.Select(x =>
                    new VariableLabel
                    {
                        Name = (x.Name + "_" + v.ToString())
                        , Label = x.Label
                        , Type = x.Type
                        , Order = order++
                    }
                ));

            }

            Save(list);
        }

        public void AddSysVars()
        {
            // Order is not set here. ValueLabels comes from SurveyStatusList, so every entry
            // except sys_survey_status gets an empty list. Because the bulk Save sets both fields,
            // re-running this overwrites them on existing system variables.
            var list = SysVars.Select(x => new VariableLabel
            {
                Name = x.Name,
                Label = x.Label,
                Type = x.Type,
                ValueLabels = SurveyStatusList(x.Name)
            }).ToList();

            Save(list);
        }

        /// <summary>
        /// Returns four fixed labels only for the name sys_survey_status, and an empty list, not
        /// null, for any other name. Order follows display position while Value does not:
        /// Incomplete is Order 2 but Value 0. These orders are fixed and do not use _displayOrder.
        /// </summary>
        public List<ValueLabel> SurveyStatusList(string VarName)
        {
            var values = new List<ValueLabel>();


            if (VarName == "sys_survey_status")
            {
                var vl = new ValueLabel();
                vl.Label = "Complete";
                vl.Order = 1;
                vl.Value = 1;
                values.Add(vl);



                vl = new ValueLabel();
                vl.Label = "Incomplete";
                vl.Order = 2;
                vl.Value = 0;
                values.Add(vl);

                vl = new ValueLabel();
                vl.Label = "Terminate";
                vl.Order = 3;
                vl.Value = 2;
                values.Add(vl);


                vl = new ValueLabel();
                vl.Label = "LOI Less Than 5 Min";
                vl.Order = 4;
                vl.Value = 3;
                values.Add(vl);
            }
            return values;

        }

        /// <summary>
        /// Names either a whole sub-question variable or one cell. With code Q5 and sub-question 2,
        /// a ROW whole-row variable is Q5_r2, while a column direction gives Q5_c2. For cells, ROW
        /// with answer 3 gives Q5_r2_c3. Column direction, with sub-question (column) 2 and answer
        /// (row) 3, gives Q5_r3_c2, so the row code always follows r. This condition matches the
        /// branch test in GetPossibleVariables, so the two must change together.
        /// </summary>
        public string GetVariableCodeGrid(Question quest, ChoiceRowCol subQuest, string ansCode = null)
        {

            string variableCode;

            if ((subQuest.Type == QuestionTypeConst.SINGLESELECT && subQuest.Mode != QuestionModeConst.DROPDOWN) ||
                quest.Mode == QuestionModeConst.DRAGDROP ||
                quest.Mode == QuestionModeConst.DRAGDROPOLD ||
                quest.Mode == QuestionModeConst.SLIDER ||
                quest.Mode == QuestionModeConst.CONSTANTSUMKNOB
                )
                variableCode = quest.Code + "_" + (quest.Direction == GridQuestionDirectionConst.ROW ? "r" : "c") + subQuest.Code;
            else
            {
                // In the cell branch the answer code fills whichever of row or column is not the
                // sub-question. GetPossibleVariables always passes ans.Code here.
                var r = quest.Direction == GridQuestionDirectionConst.ROW ? subQuest.Code : ansCode;
                var c = quest.Direction == GridQuestionDirectionConst.ROW ? ansCode : subQuest.Code;
                variableCode = quest.Code + "_r" + r + "_c" + c;

            }


            return variableCode;

        }

        public void ValidateChoiceRowAndColumns(string questCode, string propName, List<ChoiceRowCol> crcList)
        {
            if (crcList != null)
            {
                // An entry is rejected only when both Code and List are empty, so an entry with a
                // List but no Code passes this check.
                var invalid = crcList.Where(x => string.IsNullOrEmpty(x.Code) && string.IsNullOrEmpty(x.List));
                if (invalid.Count() > 0)
                    throw new CustomException("All " + propName + " must have a code in Question " + questCode, null, _surveyCode);
                // Every entry's Code must then satisfy IsInt. The failing codes are joined into
                // the message.
                var invalidCodes = crcList.Where(x => !x.Code.IsInt()).Select(x => x.Code).ToCsv();
                if (invalidCodes.Count() > 0)
                    throw new CustomException("Codes in " + propName + " of Question " + questCode + " must be whole number: " + invalidCodes, null, _surveyCode);
            }
        }

        /// <summary>
        /// Adds the new variable to the caller's list and returns it so the caller can attach value
        /// labels. A null label or SPSS label falls back to the variable name.
        /// </summary>
        private VariableLabel AddVariableToList(List<VariableLabel> list, string name, string label, string spssLabel, string type, string questCode, int? quota = null, int? width = null)
        {
            var newVariable = new VariableLabel();
            newVariable.Name = name;
            newVariable.Label = label != null ? label.FormatText() : name;
            newVariable.SpssLabel = spssLabel != null ? spssLabel.FormatText() : name;
            newVariable.Type = type;
            newVariable.Width = width;
            newVariable.QuestCode = questCode;

            // Example: sys_user_id_3 ends in 3 and gets Order 99999 + 3 = 100002, while
            // sys_resp_id ends in id and gets 99999. Every name GetPossibleVariables builds starts
            // with a question code, and UpdateSchema rejects codes starting with sys_, so on that
            // path this branch is not taken.
            if (name.StartsWith("sys_"))
            {
                //Take number out so it goes to above 99999
                var words = name.Split("_");
                var lastWord = words[words.Length - 1];
                int version;
                int order = 99999;
                if (int.TryParse(lastWord, out version))
                    order = order + version;
                newVariable.Order = order;
            }
            else
                newVariable.Order = ++_displayOrder;

            newVariable.Quota = quota;
            list.Add(newVariable);
            return newVariable;
        }

        public List<VariableLabel> GetPossibleVariables(List<Question> questions)
        {
            // The * quantifier lets an empty code match. Empty codes are rejected later by the
            // Code check inside the loop, unless the question is an instruction.
            var r = new Regex("^[a-zA-Z0-9]*$");
            var invalidQuests = questions.Where(x => !r.IsMatch(x.Code)).Select(x => x.Code).ToCsv();
            if (!string.IsNullOrEmpty(invalidQuests))
                throw new CustomException("Question Codes can only have Alphanumeric characters: " + invalidQuests, null, _surveyCode);

            var list = new List<VariableLabel>();
            // Reflection collects the values of every public field of the constant classes. The
            // argument to GetValue is ignored for static fields. Question and sub-question Type
            // and Mode strings are checked against these lists.
            var types = typeof(QuestionTypeConst).GetFields().Select(x => x.GetValue(x.Name).ToString()).ToList();
            var modes = typeof(QuestionModeConst).GetFields().Select(x => x.GetValue(x.Name).ToString()).ToList();
            foreach (var quest in questions)
            {
                // Instructions create no variables and skip the per-question checks below, though
                // the regex above has already tested their codes.
                if (quest.Type == QuestionTypeConst.INSTRUCTION) continue;

                if (string.IsNullOrEmpty(quest.Code))
                {
                    var settings = new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    };
                    // The question is serialized to JSON, leaving out nulls, because it has no
                    // code to name it by.
                    throw new CustomException("Please mention Code in Question: " + JsonConvert.SerializeObject(quest, settings), null, _surveyCode);
                }

                if (string.IsNullOrEmpty(quest.Type))
                    throw new CustomException("Please mention Type in Question: " + quest.Code, null, _surveyCode);

                if (!types.Any(x => x == quest.Type))
                    throw new CustomException("Invalid Question Type: " + quest.Type, null, _surveyCode);
                // A null Mode is accepted; only a non-null, unknown one is rejected.
                if (quest.Mode != null && !modes.Any(x => x == quest.Mode))
                    throw new CustomException("Invalid Question Mode: " + quest.Mode, null, _surveyCode);

                if (quest.Choices != null)
                    ValidateChoiceRowAndColumns(quest.Code, "Choices", quest.Choices);

                if (quest.Rows != null)
                    ValidateChoiceRowAndColumns(quest.Code, "Rows", quest.Rows);

                if (quest.Columns != null)
                    ValidateChoiceRowAndColumns(quest.Code, "Columns", quest.Columns);

                if (quest.Type == QuestionTypeConst.OPENEND || quest.Type == QuestionTypeConst.SINGLESELECT)
                {
                    string type = GetVariableType(quest.Type, quest.Mode);
                    // One variable per open-end or single-select question, named by the question
                    // code. Its width is Max, or 3000 when Max is null.
                    VariableLabel varLabel = AddVariableToList(list, quest.Code, quest.Text, quest.Text, type, quest.Code, quest.Quota, quest.Max ?? 3000);

                    if (quest.Type == QuestionTypeConst.SINGLESELECT)
                    {
                        // Header choices get no value label, but their Quota and Other flags are
                        // still processed.
                        quest.Choices.ForEach(choice =>
                        {
                            if (choice.IsHeader != true)
                            {
                                AddValueLabel(varLabel, choice.Code, choice.Text, choice.Quota);
                            }
                            if (choice.Quota > 0)
                            {
                                // For question Q1 and choice 4 with Quota 10, this adds a numeric
                                // variable Q1Quota4 with values 1 QuotaLeft and 2 QuotaFull. It
                                // carries the question's Quota, not the choice's.
                                var varLabel2 = AddVariableToList(list, quest.Code + "Quota" + choice.Code, quest.Code + "Quota" + choice.Code, quest.Code + "Quota" + choice.Code, VariableTypeConst.NUMERIC, quest.Code + "Quota" + choice.Code, quest.Quota, quest.Max ?? 3000);
                                AddValueLabel(varLabel2, "1", "QuotaLeft");
                                AddValueLabel(varLabel2, "2", "QuotaFull");
                            }

                            if (choice.Other == true)
                            {
                                // The name is Q1_other for every Other choice of the question, so
                                // several Other choices produce entries with the same name.
                                // UpdateSchema leaves _other names out of its duplicate check, and
                                // the ordered bulk upsert leaves the last one's fields.
                                AddVariableToList(list, quest.Code + "_other", quest.Text + " - Verbtim", "Verbtim::" + quest.Text, VariableTypeConst.TEXT, quest.Code, null, quest.Max ?? 100);
                            }
                        });

                        // Runs after the variables were added. Because nothing has been saved yet,
                        // a throw here discards the whole list.
                        var duplicates = quest.Choices.AsEnumerable().GroupBy(q => q.Code).Where(gr => gr.Count() > 1).Select(x => x.Key);
                        if (duplicates.Count() > 0)
                            throw new CustomException("Duplicate Choices " + duplicates.ToCsv() + " in question " + quest.Code, null, _surveyCode);
                    }
                }
                else if (quest.Type == QuestionTypeConst.HOTSPOT || quest.Type == QuestionTypeConst.IMAGE)
                {
                    // A single text variable with no quota or width.
                    AddVariableToList(list, quest.Code, quest.Text, quest.Text, VariableTypeConst.TEXT, quest.Code);
                }
                else if (quest.Type == QuestionTypeConst.MULTISELECT || quest.Type == QuestionTypeConst.RANKING)
                {
                    foreach (ChoiceRowCol choice in quest.Choices)
                    {
                        if (choice.IsHeader != true)
                        {
                            // One 0/1 numeric variable per non-header choice, named code_choice,
                            // for example Q3_2. Ranking questions get the same Yes/No labels.
                            VariableLabel varLabel = AddVariableToList(list, quest.Code + "_" + choice.Code, choice.Text, choice.Text + "::" + quest.Text, VariableTypeConst.NUMERIC, quest.Code, choice.Quota);
                            AddValueLabel(varLabel, "1", "Yes");
                            AddValueLabel(varLabel, "0", "No");

                            if (quest.Type == QuestionTypeConst.MULTISELECT && choice.Other == true)
                            {
                                // Only multi-select choices get a verbatim variable, such as
                                // Q3_2_other. Its width is the choice's Max, defaulting to 100.
                                AddVariableToList(list, quest.Code + "_" + choice.Code + "_other", choice.Text + "-Verbtim", "Verbtim::" + choice.Text + "::" + quest.Text, VariableTypeConst.TEXT, quest.Code, null, choice.Max ?? 100);
                            }
                        }
                    }
                }
                else if (quest.Type == QuestionTypeConst.GRID || quest.Type == QuestionTypeConst.DARTBOARD)
                {
                    // Row and column codes are checked for duplicates before any grid variable is
                    // built.
                    var duplicates = quest.Rows.AsEnumerable().GroupBy(q => q.Code).Where(gr => gr.Count() > 1).Select(x => x.Key);
                    if (duplicates.Count() > 0)
                        throw new CustomException("Duplicate Rows " + duplicates.ToCsv() + " in question " + quest.Code, null, _surveyCode);

                    var duplicates2 = quest.Columns.AsEnumerable().GroupBy(q => q.Code).Where(gr => gr.Count() > 1).Select(x => x.Key);
                    if (duplicates2.Count() > 0)
                        throw new CustomException("Duplicate Columns " + duplicates2.ToCsv() + " in question " + quest.Code, null, _surveyCode);

                    // This changes the caller's question object. UpdateSchema later copies
                    // Direction from the same objects, so a dartboard is stored with ROW.
                    if (quest.Type == QuestionTypeConst.DARTBOARD)
                        quest.Direction = GridQuestionDirectionConst.ROW;

                    // In ROW direction each row is a sub-question answered by the columns;
                    // otherwise the columns are sub-questions and the rows are answers.
                    List<ChoiceRowCol> subQuestions = quest.Direction == GridQuestionDirectionConst.ROW ? quest.Rows : quest.Columns;
                    var answers = (quest.Direction == GridQuestionDirectionConst.ROW) ? quest.Columns : quest.Rows;
                    subQuestions.ForEach(obj =>
                    {
                        // For grids with mode DRAGDROP, DRAGDROPOLD, SLIDER, CONSTANTSUMKNOB or
                        // CONSTANTSUM, the sub-question Type and Mode checks below are skipped.
                        if (string.IsNullOrEmpty(obj.Type) && quest.Mode != QuestionModeConst.DRAGDROP && quest.Mode != QuestionModeConst.DRAGDROPOLD && quest.Mode != QuestionModeConst.SLIDER && quest.Mode != QuestionModeConst.CONSTANTSUMKNOB && quest.Mode != QuestionModeConst.CONSTANTSUM)
                            throw new CustomException("Please mention Type in Sub Question Code " + obj.Code + " of Question: " + quest.Code, null, _surveyCode);

                        if (!types.Any(x => x == obj.Type) && quest.Mode != QuestionModeConst.DRAGDROP && quest.Mode != QuestionModeConst.DRAGDROPOLD && quest.Mode != QuestionModeConst.SLIDER && quest.Mode != QuestionModeConst.CONSTANTSUMKNOB && quest.Mode != QuestionModeConst.CONSTANTSUM)
                            throw new CustomException("Invalid Question Type: " + obj.Type, null, _surveyCode);
                        if (obj.Mode != null && !modes.Any(x => x == obj.Mode) && quest.Mode != QuestionModeConst.DRAGDROP && quest.Mode != QuestionModeConst.DRAGDROPOLD && quest.Mode != QuestionModeConst.SLIDER && quest.Mode != QuestionModeConst.CONSTANTSUMKNOB && quest.Mode != QuestionModeConst.CONSTANTSUM)
                            throw new CustomException("Invalid Question Mode: " + obj.Mode, null, _surveyCode);

                        // Whole-row case: one numeric variable per sub-question, whose value
                        // labels are the answer codes. For example, Q5_r2 gets values 1 to 5 from
                        // five columns. CONSTANTSUM is not listed here, so such grids get per-cell
                        // variables, and a null sub-question Type makes GetVariableType return
                        // TEXT.
                        if ((obj.Type == QuestionTypeConst.SINGLESELECT && obj.Mode != QuestionModeConst.DROPDOWN) ||
                            quest.Mode == QuestionModeConst.DRAGDROP ||
                            quest.Mode == QuestionModeConst.DRAGDROPOLD ||
                            quest.Mode == QuestionModeConst.SLIDER ||
                            quest.Mode == QuestionModeConst.CONSTANTSUMKNOB)
                        {
                            string variableCode = GetVariableCodeGrid(quest, obj);
                            VariableLabel varLabel = AddVariableToList(list, variableCode, obj.Text, obj.Text + "::" + quest.Text, VariableTypeConst.NUMERIC, quest.Code, obj.Quota);
                            answers.ForEach(ans => AddValueLabel(varLabel, ans.Code, ans.Text, ans.Quota));
                        }
                        else
                        {
                            // j counts answers, so Cells[j] is the cell at the same position as
                            // the current answer. Without Cells, quota is null and width is 100.
                            int j = 0;
                            answers.ForEach(ans =>
                            {
                                string variableCode = GetVariableCodeGrid(quest, obj, ans.Code);
                                string label;
                                string spssLabel;
                                var type = GetVariableType(obj.Type, obj.Mode);
                                // Both directions put row text first. For row Brand A and column
                                // Price, the label is "Brand A - Price" and the SPSS label is
                                // "Brand A::Price::" followed by the question text. Only the row
                                // text falls back to its code when null.
                                if (quest.Direction == GridQuestionDirectionConst.ROW)
                                {
                                    string text = obj.Text ?? obj.Code;
                                    label = text + " - " + ans.Text;
                                    spssLabel = text + "::" + ans.Text;
                                }
                                else
                                {
                                    string text = ans.Text ?? ans.Code;
                                    label = text + " - " + obj.Text;
                                    spssLabel = text + "::" + obj.Text;
                                }
                                VariableLabel varLabel = AddVariableToList(list, variableCode, label, spssLabel + "::" + quest.Text, type, quest.Code, obj.Cells?[j].Quota, obj.Cells?[j].Max ?? 100);

                                // Multi-select cells get Yes/No, dropdown single-select cells get
                                // their own Choices, and other cell types get no value labels.
                                if (obj.Type == QuestionTypeConst.MULTISELECT)
                                {
                                    AddValueLabel(varLabel, "1", "Yes");
                                    AddValueLabel(varLabel, "0", "No");
                                }
                                else if (obj.Type == QuestionTypeConst.SINGLESELECT && obj.Mode == QuestionModeConst.DROPDOWN)
                                {
                                    obj.Choices.ForEach(choice => AddValueLabel(varLabel, choice.Code, choice.Text, choice.Quota));
                                }
                                j++;
                            });
                        }
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Maps a question type and mode to a variable type. For example, OPENEND with DATE gives
        /// DATE, OPENEND with a null mode gives TEXT, and any SINGLESELECT or MULTISELECT gives
        /// NUMERIC. All other types give TEXT.
        /// </summary>
        public string GetVariableType(string type, string mode)
        {
            if (type == QuestionTypeConst.OPENEND)
            {
                if (mode == QuestionModeConst.NUMERIC || mode == QuestionModeConst.PLUSMINUS || mode == QuestionModeConst.SCROLL || mode == QuestionModeConst.CONSTANTSUM)
                    return VariableTypeConst.NUMERIC;
                else if (mode == QuestionModeConst.DATE || mode == QuestionModeConst.DATETIME)
                    return VariableTypeConst.DATE;
                else
                    return VariableTypeConst.TEXT;
            }
            else if (type == QuestionTypeConst.SINGLESELECT || type == QuestionTypeConst.MULTISELECT)
            {
                return VariableTypeConst.NUMERIC;
            }
            return VariableTypeConst.TEXT;
        }

        /// <summary>
        /// Every check and the full variable list come before the first write, so validation errors
        /// leave the database untouched. After that, system variables, question variables and the
        /// question list are written in turn. The catch only wraps the exception, so writes that
        /// finished before a failure stay in place.
        /// </summary>
        public void UpdateSchema(Questionnaire questionnaire)
        {
            List<Question> questions = questionnaire.Questions;
            var questDuplicates = questions.AsEnumerable().GroupBy(quest => quest.Code).Where(gr => gr.Count() > 1).Select(x => x.Key);
            if (questDuplicates.Count() > 0)
                throw new CustomException("Duplicate Questions " + questDuplicates.ToCsv(), null, _surveyCode);

            var startedWithSys = questions.Where(x => x.Code.StartsWith("sys_"));
            if (startedWithSys.Count() > 0)
                throw new CustomException("Codes can't be started with sys_ (" + startedWithSys.ToCsv() + ")", null, _surveyCode);


            List<VariableLabel> newVariableLabels = GetPossibleVariables(questionnaire.Questions);

            // Names ending in _other are left out, so repeated verbatim variables from several
            // Other choices do not fail here.
            var varDuplicates = newVariableLabels.Where(x => !x.Name.EndsWith("_other")).GroupBy(x => x.Name).Where(x => x.Count() > 1).Select(x => x.Key);
            if (varDuplicates.Count() > 0)
                throw new CustomException("Duplicate Variables " + varDuplicates.ToCsv(), null, _surveyCode);

            try
            {
                AddSysVars();
                Save(newVariableLabels);

                // A lighter Quest record is built per question, numbered 1 to n in questionnaire
                // order, independent of _displayOrder. It is taken after GetPossibleVariables, so
                // it includes the Direction forced for dartboards.
                List<Quest> quests = questionnaire.Questions.Select(x => new Quest
                {
                    Code = x.Code,
                    Text = x.Text,
                    Type = x.Type,
                    Mode = x.Mode,
                    Direction = x.Direction
                }).ToList();

                var i = 0;
                quests.ForEach(x => x.Order = ++i);
                var dal = new QuestionDAL(_surveyCode);
                dal.Save(quests);
            }
            catch (Exception ex)
            {
                throw new CustomException("Error while updating schema", ex, _surveyCode);

            }
        }


        /// <summary>
        /// The value must parse as an int, so a choice code such as "A" throws. An empty label
        /// falls back to the value string. The Order comes from the shared counter, and the list is
        /// created on first use.
        /// </summary>
        private void AddValueLabel(VariableLabel varLabel, string value, string label, int? quota = null)
        {
            if (!int.TryParse(value, out int result))
                throw new CustomException("Value " + value + " is not a number", null, _surveyCode);

            var item = new ValueLabel();
            item.Value = result;
            if (!string.IsNullOrEmpty(label))
                item.Label = label.FormatText();
            else
                item.Label = value;

            item.Order = ++_displayOrder;
            item.Quota = quota;
            if (varLabel.ValueLabels == null)
                varLabel.ValueLabels = new List<ValueLabel>();

            varLabel.ValueLabels.Add(item);

        }

        /// <summary>
        /// Reads the VariableLabels sheet (columns VARIABLE, LABEL, TYPE, QuestCode) and inserts
        /// only rows whose VARIABLE is not already stored, compared via EqualsIgnoreCase. Imported
        /// Order values restart at 1 and may equal existing ones. Each row is tagged with transId.
        /// </summary>
        public void Import(string path, string transId)
        {
            try
            {
                DataTable dt = AsposeUtil.GetDataTableFromExcel(path, "VariableLabels", true);


                List<VariableLabel> oldVariableLabels = GetList();
                List<VariableLabel> newVariableLabels = new List<VariableLabel>();



                var newDRs = dt.Rows.Cast<DataRow>().Where(drow => !oldVariableLabels.Any(y => y.Name.EqualsIgnoreCase(drow.GetString("VARIABLE")))).ToList();

                int i = 0;
                newDRs.ForEach(drow =>
                {
                    VariableLabel newVarLabel = new VariableLabel
                    {
                        Name = drow.GetString("VARIABLE"),
                        Label = drow.GetString("LABEL"),
                        Type = drow.GetString("TYPE"),
                        QuestCode = drow.GetString("QuestCode"),
                        Order = ++i,
                        TransId = transId,
                    };


                    newVariableLabels.Add(newVarLabel);
                });

                if (newVariableLabels.Count > 0)
                    Collection.InsertMany(newVariableLabels);
            }
            catch (Exception)
            {
                // On any failure, deletes every document whose TransId field equals transId,
                // including any written under the same id by earlier calls, then rethrows.
                var filter = new BsonDocument("TransId", transId);
                Collection.DeleteMany(filter);
                throw;
            }
        }

        /// <summary>
        /// For each stored variable, collects the ValueLabels rows whose VARIABLE equals its name,
        /// compared case-sensitively with ==. The stored list is then replaced with only these
        /// rows. Order runs across all variables, starting at 1.
        /// </summary>
        public void ImportValueLabels(string path, string transId)
        {
            try
            {
                DataTable dt = AsposeUtil.GetDataTableFromExcel(path, "ValueLabels", true);
                List<ValueLabel> newValueLabels = new List<ValueLabel>();

                var drows = dt.Rows.Cast<DataRow>();
                List<VariableLabel> oldVariableLabels = GetList();
                int i = 0;
                oldVariableLabels.ForEach(v =>
                {
                    // Variables with no matching rows are cleared only in memory. No update runs
                    // for them, so their stored labels stay as they were.
                    v.ValueLabels = new List<ValueLabel>();
                    var newDrs = drows.Where(x => x.GetString("VARIABLE") == v.Name).ToList();
                    newDrs.ForEach(drow =>
                    {
                        var newD = new ValueLabel
                        {
                            Value = drow.GetInt("VALUE"),
                            Label = drow.GetString("LABEL"),
                            Order = ++i,
                            TransId = transId
                        };
                        v.ValueLabels.Add(newD);
                        // Writes the growing list after each row, so a variable with three rows is
                        // updated three times and the last write holds all three labels.
                        Collection.UpdateOne(
                            Builders<VariableLabel>.Filter.Eq("_id", v.Name),
                            Builders<VariableLabel>.Update.Set("ValueLabels", v.ValueLabels)
                            );
                    });
                });
            }
            catch (Exception)
            {
                // Unlike Import, no cleanup runs here, so updates already written stay in place.
                throw;
            }
        }
    }
}
