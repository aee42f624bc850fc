/*
 * Moves a survey's translations between its MongoDB collection and an Excel sheet. ExportToExcel
 * loads the questionnaire and every stored translation, then writes one row per non-empty source
 * text, with one column per language. It styles the sheet and saves it to the Temp folder. Import
 * reads such a sheet back, turns each filled translation cell into a Translation and replaces the
 * whole collection with them. The two Save overloads either upsert one document or replace the
 * collection with a list. The survey code given to the constructor is passed to
 * MongoDbUtil.GetCollection and also names the exported file.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Aspose.Cells;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Web;
using Aldabex.Helpers;

namespace Aldabex.PollStudio.DAL
{
    public class TranslationDAL
    {
        /// <summary>
        /// Collection name handed to MongoDbUtil.GetCollection together with the survey code.
        /// </summary>
        public static readonly string CollectionName = "Translation";
        
        /// <summary>
        /// Set once in the constructor and used by every read and write in this class.
        /// </summary>
        public readonly IMongoCollection<Translation> Collection;
        /// <summary>
        /// Kept for ExportToExcel, which uses it to load the questionnaire and to build the output
        /// file name.
        /// </summary>
        private string _surveyCode = null;

        public TranslationDAL(string surveyCode)
        {
            this._surveyCode = surveyCode;
            Collection = MongoDbUtil.GetCollection<Translation>(TranslationDAL.CollectionName, surveyCode);
        }

        /// <summary>
        /// Returns an unexecuted LINQ query over the collection; nothing reaches the database until
        /// it is enumerated, as ExportToExcel does with ToList.
        /// </summary>
        public IMongoQueryable<Translation> GetQueryable()
        {
            IMongoQueryable<Translation> result = Collection.AsQueryable<Translation>();
            return result;
        }

        public string ExportToExcel()
        {
            // Registers the Aspose licence before any workbook is built.
            AsposeUtil.SetAsposeLic();
            Questionnaire questionnaire = new SurveyDAL().GetQuestionnaire(_surveyCode);

            // Loads every translation once, so each lookup below filters in memory. Each lookup
            // scans the whole list, so the work grows with the number of items times the number of
            // stored translations.
            List<Translation> translations = GetQueryable().ToList();

            // The five fixed columns sit at indexes 0 to 4, which Import reads by position, and
            // language columns follow from index 5. With the languages English and French, English
            // is column 5 and French column 6.
            DataColumn[] columns = new string[] { "Parent Type", "Parent Code", "Type", "Code", "Field" }.Select(x => new DataColumn(x)).ToArray();
            DataTable dt = new DataTable();
            dt.Columns.AddRange(columns);
            // Headers are the language names in questionnaire order; DataTable rejects two columns
            // with the same name, so duplicate language names throw here.
            DataColumn[] langColumns = questionnaire.Languages.Select(x => new DataColumn(x.Name)).ToArray();
            dt.Columns.AddRange(langColumns);

            //list
            if (questionnaire.Lists != null)
            {
                //List
                questionnaire.Lists.ForEach(list =>
                {
                    //Choice
                    if (list.Choices != null)
                    {
                        list.Choices.ForEach(choice =>
                        {
                            if (!String.IsNullOrEmpty(choice.Text))
                            {
                                // A list choice's translations are matched on parent type "List",
                                // the list code, type "Choice", field "Text" and the choice code.
                                // Each match becomes a pair of language and text.
                                List<KeyValue<string, string>> texts = translations.Where(x => x.ParentType == "List"
                                    && x.ParentCode == list.Code
                                    && x.Type == "Choice"
                                    && x.Field == "Text"
                                    && x.Code == choice.Code)
                                    .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                                AddTranslationRow(dt, "List", list.Code, "Choice", choice.Code, "Text", choice.Text, texts);
                            }
                        });
                    }
                });
            }

            questionnaire.Questions.ForEach(q =>
            {
                //Question Text
                if (!String.IsNullOrEmpty(q.Text))
                {
                    // Question-level lookups match only type, field and question code, not parent
                    // type or parent code.
                    List<KeyValue<string, string>> texts = translations.Where(x => x.Type == "Question"
                        && x.Field == "Text"
                        && x.Code == q.Code)
                        .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                    AddTranslationRow(dt, null, null, "Question", q.Code, "Text", q.Text, texts);
                }

                //Question Title
                if (!String.IsNullOrEmpty(q.GridTitle))
                {
                    // GridTitle is exported and matched under the field name "Title".
                    List<KeyValue<string, string>> texts = translations.Where(x => x.Type == "Question"
                        && x.Field == "Title"
                        && x.Code == q.Code)
                        .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                    AddTranslationRow(dt, null, null, "Question", q.Code, "Title", q.GridTitle, texts);
                }

                //Prefix
                if (!String.IsNullOrEmpty(q.Prefix))
                {
                    List<KeyValue<string, string>> texts = translations.Where(x => x.Type == "Question"
                        && x.Field == "Prefix"
                        && x.Code == q.Code)
                        .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                    AddTranslationRow(dt, null, null, "Question", q.Code, "Prefix", q.Prefix, texts);
                }

                //Suffix
                if (!String.IsNullOrEmpty(q.Suffix))
                {
                    List<KeyValue<string, string>> texts = translations.Where(x => x.Type == "Question"
                        && x.Field == "Suffix"
                        && x.Code == q.Code)
                        .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                    AddTranslationRow(dt, null, null, "Question", q.Code, "Suffix", q.Suffix, texts);
                }

                //Choice
                if (q.Choices != null)
                {
                    q.Choices.ForEach(choice =>
                    {
                        if (!String.IsNullOrEmpty(choice.Text))
                        {
                            // Choices, rows and columns of a question are matched with parent type
                            // "Question" and that question's code, so the same item code under two
                            // questions stays separate.
                            List<KeyValue<string, string>> texts = translations.Where(x => x.ParentType == "Question"
                                && x.ParentCode == q.Code
                                && x.Type == "Choice"
                                && x.Field == "Text"
                                && x.Code == choice.Code)
                                .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                            AddTranslationRow(dt, "Question", q.Code, "Choice", choice.Code, "Text", choice.Text, texts);
                        }
                    });
                }

                //Row
                if (q.Rows != null)
                {
                    q.Rows.ForEach(row =>
                    {
                        if (!String.IsNullOrEmpty(row.Text))
                        {
                            List<KeyValue<string, string>> texts = translations.Where(x => x.ParentType == "Question"
                                && x.ParentCode == q.Code
                                && x.Type == "Row"
                                && x.Field == "Text"
                                && x.Code == row.Code)
                                .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                            AddTranslationRow(dt, "Question", q.Code, "Row", row.Code, "Text", row.Text, texts);
                        }
                    });
                }

                //Column
                if (q.Columns != null)
                {
                    q.Columns.ForEach(column =>
                    {
                        if (!String.IsNullOrEmpty(column.Text))
                        {
                            List<KeyValue<string, string>> texts = translations.Where(x => x.ParentType == "Question"
                                && x.ParentCode == q.Code
                                && x.Type == "Column"
                                && x.Field == "Text"
                                && x.Code == column.Code)
                                .Select(x => new KeyValue<string, string> { Key = x.Language, Value = x.Text }).ToList();
                            AddTranslationRow(dt, "Question", q.Code, "Column", column.Code, "Text", column.Text, texts);
                        }
                    });
                }

            });

            Workbook wb = AsposeUtil.GetExcelFromDataTable(dt);
            // The header row's style is changed and applied back through a StyleFlag, which limits
            // the applied properties to shading and font colour.
            Aspose.Cells.Style style = wb.Worksheets[0].Cells.Rows[0].Style;
            StyleFlag flag = new StyleFlag();
            flag.CellShading = true;
            style.Pattern = BackgroundType.Solid;
            style.ForegroundColor = Color.FromArgb(48, 84, 150);
            flag.FontColor = true;
            style.Font.Color = Color.White;
            wb.Worksheets[0].Cells.ApplyRowStyle(0, style, flag);

            var columnCollection = wb.Worksheets[0].Cells.Columns;

            // Index 5 is the first language column, and these columns get a fixed width of 40 and
            // wrapped text. AutoFitRows then sizes row heights to fit the wrapped text.
            for (int colIndex = 5; colIndex < columnCollection.Count; colIndex++)
            {
                var column = columnCollection[colIndex];
                column.Width = 40d;
                column.Style.IsTextWrapped = true;
            }
            wb.Worksheets[0].AutoFitRows();

            string fileName = FileUtil.AppendTimeStamp("Translations_" + _surveyCode + ".xlsx");
            // The file is saved under the base directory's Temp folder.
            string filePath = FileUtil.JoinPaths(AppSettingDAL.BaseDir, DirConst.TEMP, fileName);

            wb.Save(filePath);

            // Only the file name is returned, so the caller must look for the file in the Temp
            // folder.
            return fileName;
        }



        /// <summary>
        /// Builds one sheet row from the five key fields, then the source text in column 5 (the
        /// first language column), then each stored translation in the column whose header equals
        /// its language. A translation whose language matches no header makes the DataTable indexer
        /// throw. A translation for the first language overwrites the source text. The returned row
        /// is already added to the table.
        /// </summary>
        private DataRow AddTranslationRow(DataTable dt, string parentType, string parentCode, 
            string type, string code, string field, string primaryText,  List<KeyValue<string, string>> texts)
        {
            DataRow row = dt.NewRow();
            row["Parent Type"] = parentType;
            row["Parent Code"] = parentCode;
            row["Type"] = type;
            row["Code"] = code;
            row["Field"] = field;
            // Index 5 exists only when the questionnaire has at least one language; without one
            // this assignment throws.
            row[5] = primaryText;

            // With no translations, the language columns after the source stay empty (DBNull).
            if (texts.Count > 0)
            {
                foreach (KeyValue<string, string> text in texts)
                {
                    row[text.Key] = text.Value;
                }
                
            }

            dt.Rows.Add(row);
            return row;
        }

        /// <summary>
        /// Does nothing when file.Src is null or empty. Otherwise the base64 content is written to
        /// a temp file with a fresh GUID name, so uploads do not collide.
        /// </summary>
        public void Import(FileToUpload file)
        {

            if (!String.IsNullOrEmpty(file.Src))
            {
                var bytes = FileUtil.Base64ToBytesArray(file.Src);
                var name = "Trans_" + Guid.NewGuid().ToString() + ".xlsx";
                var path = FileUtil.SaveFile(bytes, name, DirConst.TEMP);
                
                // The using block disposes the workbook once its rows are read.
                using (var wb = new Workbook(path))
                {
                    // Reads the sheet at index 0, where ExportToExcel writes it, and the true argument
                    // treats the first row as headers.
                    int sheetIndex = 0;
                    DataTable dt = AsposeUtil.GetDataTableFromExcel(wb, sheetIndex, true);

                    List<Translation> translations = new List<Translation>();

                    foreach (DataRow row in dt.Rows)
                    {
                        // Starts at index 6, skipping column 5 where the export put the source
                        // text, so only the later language columns are imported. Reading stops at
                        // the first column with an empty header.
                        for (int colIndex = 6; colIndex < dt.Columns.Count; colIndex++)
                        {
                            var columnName = dt.Columns[colIndex].ColumnName;

                            if (columnName == "")
                            {
                                break;
                            }

                            var text = row[colIndex].ToStringAndTrim();
                            if (text != "")
                            {
                                Translation trans = new Translation();
                                // Each imported cell gets a new GUID id, so ids do not carry over
                                // between imports.
                                trans.Id = Guid.NewGuid().ToString();

                                // Columns 0 to 4 are read by position, matching the order the
                                // export writes them.
                                trans.ParentType = row[0].ToStringAndTrim();
                                trans.ParentCode = row[1].ToStringAndTrim();
                                trans.Type = row[2].ToStringAndTrim();
                                trans.Code = row[3].ToStringAndTrim();
                                //field
                                trans.Field = row[4].ToStringAndTrim();
                                // The language is the header text before the first "-", trimmed. A
                                // header "fr-FR" stores "fr", and a header without "-" is used
                                // whole.
                                trans.Language = columnName.Split("-")[0].ToStringAndTrim();
                                trans.Text = text;

                                translations.Add(trans);
                            }
                        }
                    }

                    // The collection is emptied and refilled only when at least one translation
                    // was read, so a sheet with no filled cells leaves stored translations
                    // untouched. Otherwise every earlier translation is removed, including ones
                    // absent from the sheet.
                    if (translations.Count > 0)
                    {
                        this.Collection.DeleteMany(new BsonDocument());
                        this.Collection.InsertMany(translations);
                    }
                }

            }
        }



        public void Save(Translation translation)
        {
            // Replaces the document whose _id equals translation.Id; IsUpsert inserts the document
            // when no such _id exists.
            this.Collection.ReplaceOne(Builders<Translation>.Filter.Eq("_id", translation.Id)
                , translation
                , new UpdateOptions() { IsUpsert = true });
        }

        /// <summary>
        /// Clears the whole collection before inserting. An empty list changes nothing, as
        /// InsertMany would throw on it after the delete.
        /// </summary>
        public void Save(List<Translation> translations)
        {
            if (translations.Count == 0) return;
            this.Collection.DeleteMany(new BsonDocument());
            this.Collection.InsertMany(translations);
        }
    }
}
