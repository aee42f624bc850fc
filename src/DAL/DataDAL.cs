/*
 * Reads, writes and exports one survey's response records stored in MongoDB, and imports them from
 * spreadsheets. Every instance is bound to a single survey code, and all its collections are
 * resolved per survey through MongoDbUtil. Deletion moves records into a companion "Deleted"
 * collection, and undeletion moves them back. The export methods join the records to the survey's
 * variable labels, which decide the columns and how each value is typed. They write an
 * Aspose.Cells workbook and return only the timestamped file name. Import parses a worksheet into
 * documents tagged with a transaction id, so a failed load can be rolled back by that id.
 */
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Aldabex.PollStudio.DAL
{
    /// <summary>
    /// Data access for response records. It must be constructed per survey, because the survey code
    /// chooses the collections, the variable labels and some export paths.
    /// </summary>
    public class DataDAL
    {
        /// <summary>
        /// Base collection name for live records. Delete and Undelete derive the companion
        /// collection by appending "Deleted", and export looks the records up by their column
        /// names.
        /// </summary>
        public static readonly string CollectionName = "Data";
        public static readonly string HistoryCollectionName = "DataHistory";
        public static readonly string UpdateCollectionName = "UpdateLog";
        /// <summary>
        /// Survey code given to the constructor. The exports also test it with Contains to choose a
        /// template workbook, the starting row and the output folder.
        /// </summary>
        protected string SurveyCode;
        protected AuthUser User;
        protected VariableLabelDAL VarLabelDAL;
        /// <summary>
        /// Live record collection for this survey. It is resolved once in the constructor from
        /// CollectionName and the survey code.
        /// </summary>
        public readonly IMongoCollection<BsonDocument> Collection;
        public readonly IMongoCollection<BsonDocument> HistoryCollection;
        /// <summary>
        /// Default key column for Import. When the chosen key column is this one, the value is
        /// stored only as the composite _id and not duplicated under its own name.
        /// </summary>
        public readonly string PrimaryKey = "_id";

        /// <summary>
        /// Resolves the live and history collections and a label helper for the survey. The user is
        /// optional and may stay null.
        /// </summary>
        public DataDAL(string surveyCode, AuthUser user = null)
        {
            this.SurveyCode = surveyCode;
            this.User = user;
            Collection = MongoDbUtil.GetCollection<BsonDocument>(CollectionName, surveyCode);
            HistoryCollection = MongoDbUtil.GetCollection<BsonDocument>(HistoryCollectionName, surveyCode);
            VarLabelDAL = new VariableLabelDAL(surveyCode);
        }

        /// <summary>
        /// Returns a deferred LINQ queryable over the whole live collection. Nothing runs against
        /// the server until the caller enumerates it.
        /// </summary>
        public IMongoQueryable<BsonDocument> GetQueryable()
        {
            var result = Collection.AsQueryable();
            return result;
        }

        /// <summary>
        /// Looks up a single record by a numeric _id. It returns null when no document matches.
        /// </summary>
        public BsonDocument GetDetails(long id)
        {
            var cond = Builders<BsonDocument>.Filter.Eq("_id", id);
            var result = Collection.Find(cond).FirstOrDefault();
            return result;
        }

        /// <summary>
        /// Finds the first record whose sys_uid equals the given string. It returns null when none
        /// matches.
        /// </summary>
        public BsonDocument GetDetailsByUid(string uid)
        {
            var cond = Builders<BsonDocument>.Filter.Eq("sys_uid", uid);
            return Collection.Find(cond).FirstOrDefault();
        }

        /// <summary>
        /// Soft-deletes records by moving them into the survey's "DataDeleted" collection. Each one
        /// is stamped with the deletion time and the transaction id. The return value is the number
        /// of records moved, and it is 0 when none of the ids exist.
        /// </summary>
        public int Delete(int[] ids, string transId)
        {
            var delCollection = MongoDbUtil.GetCollection<BsonDocument>(CollectionName + "Deleted", SurveyCode);
            var idArr = new BsonArray();
            foreach (var id in ids)
                idArr.Add(id);
            var filter = new BsonDocument("_id", new BsonDocument("$in", idArr));
            var records = Collection.Find(filter).ToList();
            // Returning early avoids calling InsertMany with an empty list.
            if (records.Count == 0) return 0;

            records.ForEach(x =>
            {
                x["sys_deleted_on"] = DateTime.Now;
                x["sys_deleted_transid"] = transId;
            });

            // The copies are inserted before the originals are removed, so at every step the
            // records exist in at least one collection.
            delCollection.InsertMany(records);
            Collection.DeleteMany(filter);
            return records.Count;
        }

        /// <summary>
        /// Reverses Delete for the given ids. Records found in the deleted collection go back into
        /// the live collection, and the count is returned (0 if none are found).
        /// </summary>
        public int Undelete(int[] ids)
        {
            var delCollection = MongoDbUtil.GetCollection<BsonDocument>(CollectionName + "Deleted", SurveyCode);
            var idArr = new BsonArray();
            foreach (var id in ids)
                idArr.Add(id);
            var filter = new BsonDocument("_id", new BsonDocument("$in", idArr));
            var records = delCollection.Find(filter).ToList();
            if (records.Count == 0) return 0;

            records.ForEach(x =>
            {
                // The deletion markers are set to BSON null rather than removed, so restored
                // records still carry both fields.
                x["sys_deleted_on"] = BsonNull.Value;
                x["sys_deleted_transid"] = BsonNull.Value;
            });

            // The insert runs before the delete, the mirror of Delete, so a record is never absent
            // from both collections.
            Collection.InsertMany(records);
            delCollection.DeleteMany(filter);
            return records.Count;
        }

        /// <summary>
        /// Sets sys_survey_status on every record whose _id is in the list.
        /// </summary>
        public long ChangeStatus(int[] ids, int status)
        {
            var collection = MongoDbUtil.GetCollection<BsonDocument>(CollectionName, SurveyCode);
            var idArr = new BsonArray();
            foreach (var id in ids)
                idArr.Add(id);
            var filter = new BsonDocument("_id", new BsonDocument("$in", idArr));

            var update = Builders<BsonDocument>.Update
                            .Set("sys_survey_status", status);
            var result = collection.UpdateMany(filter, update);
            // ModifiedCount leaves out matched records that already had this status. For example,
            // three ids of which one already has status 2, set to 2, give 2.
            return result.ModifiedCount;
        }

        /// <summary>
        /// Builds the raw-data workbook. The columns are the survey's non-deleted variable labels,
        /// minus those whose QuestCode contains any excluded fragment. Each record in data becomes
        /// one row, and cells are typed by the label's Type. The type argument is inserted into the
        /// file name, and null leaves an empty segment, as in "code-.xlsx". The method returns the
        /// timestamped name only, and the folder depends on the survey code.
        /// </summary>
        public string ExportToExcel(List<BsonDocument> data, string type = null)
        {
            var survey = new SurveyDAL().GetDetails(SurveyCode);
            // The survey's timezone offset, in hours, is used to shift the sys_ date and time
            // columns. It falls back to 5.5 when none is set.
            var timezone_offset = survey.TimezoneOffset != null ? (double)survey.TimezoneOffset.Value : 5.5;

            AsposeUtil.SetAsposeLicnew();
            // The query is built with LINQ and materialised with ToList. The list order sets the
            // column order, and each column index is reused against every record.
            var columns = new VariableLabelDAL(SurveyCode).GetQueryable().Where(x => x.Deleted != true && !x.QuestCode.Contains("StartxDevice") && !x.QuestCode.Contains("M1x") && !x.QuestCode.Contains("M2x") && !x.QuestCode.Contains("M3x") && !x.QuestCode.Contains("M4x") && !x.QuestCode.Contains("M5x") && !x.QuestCode.Contains("M6x") && !x.QuestCode.Contains("M7x") && !x.QuestCode.Contains("M8x") && !x.QuestCode.Contains("M9x") && !x.QuestCode.Contains("M10x") && !x.QuestCode.Contains("M11x") && !x.QuestCode.Contains("N1x") && !x.QuestCode.Contains("N2x") && !x.QuestCode.Contains("N3x") && !x.QuestCode.Contains("O5x") && !x.QuestCode.Contains("End") && !x.QuestCode.Contains("Hidden")).ToList();
            string filePath;
            Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook();
            // Survey codes containing this marker start from a per-project template workbook
            // instead of a blank one. No header row is then written.
            if (SurveyCode.Contains("lorronex"))
            {
                filePath = FileUtil.GetProjectDir(SurveyCode) + "\\" + SurveyCode + ".xlsx";
                workbook = new Aspose.Cells.Workbook(filePath);
            }
            // Columns are split into blocks of 16380, one worksheet per block. For example, 20000
            // columns give sheetCount 1: sheet 0 holds columns 0 to 16379 and sheet 1 holds the
            // other 3620. Exactly 16380 columns also give sheetCount 1, with a second sheet that
            // receives no columns.
            int sheetCount = columns.Count / 16380;
            var sheet = workbook.Worksheets[0];
            // The loop runs sheetCount + 1 times, so at least one sheet is always filled, even
            // when there are fewer than 16380 columns.
            for (int i = 0; i <= sheetCount; i++)
            {
                int startIndex = i * 16380;
                if (i > 0)
                {
                    workbook.Worksheets.Insert(i, Aspose.Cells.SheetType.Worksheet);
                    sheet = workbook.Worksheets[i];
                }
                // With the template the first record's row index is 3, and because values are
                // written at row + 1 it lands in row 4. That leaves template rows 0 to 3
                // untouched. Without the template dataStart becomes 0: the header goes in row 0
                // and the records in rows 1 onward.
                int dataStart = 3;
                Aspose.Cells.Style styler1 = workbook.CreateStyle();
                styler1.Font.Name = "Calibri";

                Aspose.Cells.Style dateStyle = workbook.CreateStyle();
                dateStyle.Custom = "m/d/yyyy";
                Aspose.Cells.StyleFlag dateFlag = new Aspose.Cells.StyleFlag();
                dateFlag.NumberFormat = true;

                Aspose.Cells.Style dateTimeStyle = workbook.CreateStyle();
                dateTimeStyle.Custom = "m/d/yyyy hh:mm:ss AM/PM";
                Aspose.Cells.StyleFlag dateTimeFlag = new Aspose.Cells.StyleFlag();
                dateTimeFlag.NumberFormat = true;
                if (!SurveyCode.Contains("lorronex"))
                {
                    dataStart = 0;
                    // The last block ends at columns.Count, and every earlier block ends at
                    // startIndex + 16380. The cell column is the index relative to the block.
                    for (int j = startIndex; j < (sheetCount == i ? columns.Count : startIndex + 16380); j++)
                    {

                        // A header cell holds the variable name. Date and DateTime columns also
                        // get a whole-column number format, so parsed DateTime values show as
                        // dates.
                        sheet.Cells[dataStart, j - startIndex].Value = columns[j].Name;
                        if (columns[j].Type == "Date")
                        {
                            var range = sheet.Cells.Columns[j - startIndex];
                            range.ApplyStyle(dateStyle, dateFlag);
                        }
                        else if (columns[j].Type == "DateTime")
                        {
                            var range = sheet.Cells.Columns[j - startIndex];
                            range.ApplyStyle(dateTimeStyle, dateTimeFlag);
                        }
                    }
                }
                // Records are taken in list order, so row offset row - dataStart indexes data from
                // 0.
                for (int row = dataStart; row < data.Count + dataStart; row++)
                {
                    var r = data[row - dataStart];
                    for (int col = startIndex; col < (sheetCount == i ? columns.Count : startIndex + 16380); col++)
                    {
                        // TryGetValue leaves value null when the record lacks the field. Null is
                        // then skipped below, leaving the cell empty.
                        r.TryGetValue(columns[col].Name, out BsonValue value);
                        if (columns[col].Name == "sys_synced_server")
                        {
                            r.TryGetValue("sys_synced_server", out BsonValue value2);
                            value = value2;
                        }
                        // The start date and time columns both read the device start timestamp
                        // rather than their own fields. The Date/DateTime branch below then
                        // formats each one differently.
                        if (columns[col].Name == "sys_start_date" || columns[col].Name == "sys_start_time")
                        {

                            r.TryGetValue("sys_start_device", out BsonValue value2);
                            value = value2;
                        }
                        if (columns[col].Name == "sys_end_date" || columns[col].Name == "sys_end_time")
                        {
                            r.TryGetValue("sys_end_device", out BsonValue value2);
                            value = value2;
                        }
                        // Elapsed time is computed from the device start and end timestamps. If
                        // either string fails to parse, that side is DateTime.MinValue, and the
                        // span is measured from it.
                        if (columns[col].Name == "sys_elapsed_time")
                        {
                            r.TryGetValue("sys_start_device", out BsonValue value1);
                            r.TryGetValue("sys_end_device", out BsonValue value2);
                            if (value1 != null && value2 != null)
                            {
                                DateTime start, end;
                                DateTime.TryParse(value1.ToString(), out start);
                                DateTime.TryParse(value2.ToString(), out end);
                                TimeSpan elapsed = (end - start);
                                // For example, start 10:00:00 and end 11:05:30 on the same day
                                // give "0D:1H:5M:30S".
                                value = elapsed.Days + "D:" + elapsed.Hours + "H:" + elapsed.Minutes + "M:" + elapsed.Seconds + "S";
                            }

                        }
                        // Length of interview in total hours, which may exceed 24, plus minutes
                        // and seconds. For example, a span of 1 day 2 h 3 m 4 s gives "26:03:04".
                        if (columns[col].Name == "sys_LOI")
                        {
                            r.TryGetValue("sys_start_device", out BsonValue value1);
                            r.TryGetValue("sys_end_device", out BsonValue value2);
                            if (value1 != null && value2 != null)
                            {
                                DateTime start, end;
                                DateTime.TryParse(value1.ToString(), out start);
                                DateTime.TryParse(value2.ToString(), out end);
                                TimeSpan elapsed = (end - start);
                                value = string.Format("{0:00}:{1:00}:{2:00}", (int)elapsed.TotalHours, elapsed.Minutes, elapsed.Seconds);
                            }

                        }
                        // Missing fields and BSON nulls both leave the cell empty.
                        if (value != null && value != BsonNull.Value)
                        {
                            string val = value.ToString();
                            // For date-typed columns, a value that does not parse is dropped, and
                            // nothing is written for that cell.
                            if (columns[col].Type == "DateTime" || columns[col].Type == "Date")
                            {
                                DateTime dtval;
                                bool p = DateTime.TryParse(val, out dtval);
                                if (p)
                                {
                                    // This writes the parsed DateTime first. The named sys_
                                    // columns below overwrite it with text.
                                    sheet.Cells[row + 1, col - startIndex].Value = dtval;
                                    if (columns[col].Name == "sys_end_date" || columns[col].Name == "sys_start_date")
                                    {
                                        // The value is converted to UTC, shifted by the survey
                                        // offset and written as text, so it is not a true date
                                        // cell. For example, 06:00 UTC with offset 5.5 becomes
                                        // 11:30 and the date is written as dd-MM-yyyy.
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval.ToUniversalTime().AddHours(timezone_offset).ToString("dd-MM-yyyy");
                                    }
                                    else if (columns[col].Name == "sys_start_time" || columns[col].Name == "sys_end_time")
                                    {
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval.ToUniversalTime().AddHours(timezone_offset).ToString("hh:mm:ss tt");
                                    }
                                    else if (columns[col].Name == "sys_LOI")
                                    {
                                        // PutValue with conversion lets the workbook turn the LOI
                                        // string into a typed value, and it replaces the DateTime
                                        // written above.
                                        sheet.Cells[row + 1, col - startIndex].PutValue(val, true);
                                    }
                                }
                            }
                            else if (columns[col].Type == "Numeric")
                            {
                                // A numeric column is written through PutValue with conversion
                                // only when the string parses as a double. Otherwise its cell
                                // stays empty.
                                double dblval;
                                bool p = double.TryParse(val, out dblval);
                                if (p)
                                    sheet.Cells[row + 1, col - startIndex].PutValue(val, true);
                            }
                            else
                                sheet.Cells[row + 1, col - startIndex].Value = val;
                        }
                    }
                }

            }
            // The output name is the survey code, then the type, then a timestamp from
            // FileUtil.AppendTimeStamp.
            var outputName = FileUtil.AppendTimeStamp(SurveyCode+"-"+ type + ".xlsx");
            string filename = "";
            // Marked survey codes save into fixed folders chosen by substring, checked in this
            // order. All other surveys save under BaseDir in the TEMP directory.
            if (SurveyCode.Contains("lorronexproject"))
            {
                filename = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Offline Survey Data", outputName);
            }
            else if (SurveyCode.Contains("lorronexonline"))
            {
                filename = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Online Survey Data", outputName);
            }
            else if (SurveyCode.Contains("lorronexqr"))
            {
                filename = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//QR Survey Data", outputName);
            }
            else { 
               filename = FileUtil.JoinPaths(FileUtil.BaseDir, DirConst.TEMP, outputName);

            }
            workbook.Save(filename);

            // Only the bare name is returned, so a caller must rebuild the folder from the same
            // survey-code rules.
            return outputName;
        }


        /// <summary>
        /// Same layout as ExportToExcel, except that coded answers are replaced by their
        /// value-label text. Unparsable numerics are kept as text, all date-typed sys_ columns are
        /// shifted by the timezone offset, and sys_LOI is not computed. The file name gains
        /// "-ValueLabelData-".
        /// </summary>
        public string ExportToValueLabelExcel(List<BsonDocument> data, string type = null)
        {
            var survey = new SurveyDAL().GetDetails(SurveyCode);
            var timezone_offset = survey.TimezoneOffset != null ? (double)survey.TimezoneOffset.Value : 5.5;

            AsposeUtil.SetAsposeLicnew();
            var columns = new VariableLabelDAL(SurveyCode).GetQueryable().Where(x => x.Deleted != true && !x.QuestCode.Contains("StartxDevice") && !x.QuestCode.Contains("M1x") && !x.QuestCode.Contains("M2x") && !x.QuestCode.Contains("M3x") && !x.QuestCode.Contains("M4x") && !x.QuestCode.Contains("M5x") && !x.QuestCode.Contains("M6x") && !x.QuestCode.Contains("M7x") && !x.QuestCode.Contains("M8x") && !x.QuestCode.Contains("M9x") && !x.QuestCode.Contains("M10x") && !x.QuestCode.Contains("M11x") && !x.QuestCode.Contains("N1x") && !x.QuestCode.Contains("N2x") && !x.QuestCode.Contains("N3x") && !x.QuestCode.Contains("O5x") && !x.QuestCode.Contains("End") && !x.QuestCode.Contains("Hidden")).ToList();
            // For one exact survey code, the QTier column's labels are replaced with a fixed
            // four-entry list. The list is applied only to this in-memory column list and not
            // saved.
            if (SurveyCode == "lorronexproject")
            {
                List<ValueLabel> QTierlabels = new List<ValueLabel>()
                    {
                        new ValueLabel()
                        {
                            Label="Metro",
                            Order=1,
                            Value=1
                        },
                         new ValueLabel()
                        {
                            Label="Urban",
                            Order=2,
                            Value=2
                        }, new ValueLabel()
                        {
                            Label="Semi Urban",
                            Order=3,
                            Value=3
                        }, new ValueLabel()
                        {
                            Label="Rural",
                            Order=4,
                            Value=4
                        }

                    };

                foreach (var data1 in columns.Where(v => v.Name == "QTier"))
                {
                    data1.ValueLabels = QTierlabels;

                }
            }

            string filePath;
            Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook();
            if (SurveyCode.Contains("lorronex"))
            {
                filePath = FileUtil.GetProjectDir(SurveyCode) + "\\" + SurveyCode + ".xlsx";
                workbook = new Aspose.Cells.Workbook(filePath);
            }
            int sheetCount = columns.Count / 16380;
            var sheet = workbook.Worksheets[0];
            for (int i = 0; i <= sheetCount; i++)
            {
                int startIndex = i * 16380;
                if (i > 0)
                {
                    workbook.Worksheets.Insert(i, Aspose.Cells.SheetType.Worksheet);
                    sheet = workbook.Worksheets[i];
                }
                int dataStart = 3;
                Aspose.Cells.Style styler1 = workbook.CreateStyle();
                styler1.Font.Name = "Calibri";

                Aspose.Cells.Style dateStyle = workbook.CreateStyle();
                dateStyle.Custom = "m/d/yyyy";
                Aspose.Cells.StyleFlag dateFlag = new Aspose.Cells.StyleFlag();
                dateFlag.NumberFormat = true;

                Aspose.Cells.Style dateTimeStyle = workbook.CreateStyle();
                dateTimeStyle.Custom = "m/d/yyyy hh:mm:ss AM/PM";
                Aspose.Cells.StyleFlag dateTimeFlag = new Aspose.Cells.StyleFlag();
                dateTimeFlag.NumberFormat = true;
                if (!SurveyCode.Contains("lorronex"))
                {
                    dataStart = 0;
                    for (int j = startIndex; j < (sheetCount == i ? columns.Count : startIndex + 16380); j++)
                    {

                        sheet.Cells[dataStart, j - startIndex].Value = columns[j].Name;
                        if (columns[j].Type == "Date")
                        {
                            var range = sheet.Cells.Columns[j - startIndex];
                            range.ApplyStyle(dateStyle, dateFlag);
                        }
                        else if (columns[j].Type == "DateTime")
                        {
                            var range = sheet.Cells.Columns[j - startIndex];
                            range.ApplyStyle(dateTimeStyle, dateTimeFlag);
                        }
                    }
                }
                for (int row = dataStart; row < data.Count + dataStart; row++)
                {
                    var r = data[row - dataStart];
                    for (int col = startIndex; col < (sheetCount == i ? columns.Count : startIndex + 16380); col++)
                    {
                        r.TryGetValue(columns[col].Name, out BsonValue value);
                        if (columns[col].Name == "sys_synced_server")
                        {
                            r.TryGetValue("sys_synced_server", out BsonValue value2);
                            value = value2;
                        }
                        if (columns[col].Name == "sys_start_date" || columns[col].Name == "sys_start_time")
                        {

                            r.TryGetValue("sys_start_device", out BsonValue value2);
                            value = value2;
                        }
                        if (columns[col].Name == "sys_end_date" || columns[col].Name == "sys_end_time")
                        {
                            r.TryGetValue("sys_end_device", out BsonValue value2);
                            value = value2;
                        }
                        if (columns[col].Name == "sys_elapsed_time")
                        {
                            r.TryGetValue("sys_start_device", out BsonValue value1);
                            r.TryGetValue("sys_end_device", out BsonValue value2);
                            if (value1 != null && value2 != null)
                            {
                                DateTime start, end;
                                DateTime.TryParse(value1.ToString(), out start);
                                DateTime.TryParse(value2.ToString(), out end);
                                TimeSpan elapsed = (end - start);
                                value = elapsed.Days + "D:" + elapsed.Hours + "H:" + elapsed.Minutes + "M:" + elapsed.Seconds + "S";
                            }

                        }
                        // Labels are applied before the type checks, so a labelled column's text
                        // then passes through the Date or Numeric branches.
                        if (value != null && value != BsonNull.Value)
                        {
                            string val = value.ToString();
                            // A column with at least one value label maps the stored code to its
                            // label.
                            if (columns[col].ValueLabels != null && columns[col].ValueLabels.Count > 0 && val != null)
                            {
                                try
                                {
                                    // The raw BSON value, not the string, is converted to an int.
                                    // Any conversion failure, and any code with no matching label,
                                    // writes an empty string. For example, code 3 with the QTier
                                    // list gives "Semi Urban", and code 7 gives "".
                                    var intValue = Convert.ToInt32(value);
                                    var found = columns[col].ValueLabels.FirstOrDefault(label => label.Value == intValue);

                                    if (found != null)
                                    {
                                        val = found.Label;
                                    }
                                    else
                                    {
                                        val = "";
                                    }

                                }
                                catch
                                {
                                    val = "";
                                }
                            }


                            if (columns[col].Type == "DateTime" || columns[col].Type == "Date")
                            {

                                DateTime dtval;
                                bool p = DateTime.TryParse(val, out dtval);
                                if (p)
                                {
                                    // sys_ date columns are shifted from UTC by the survey offset.
                                    // Other date columns keep the parsed value unchanged.
                                    if (columns[col].Name.StartsWith("sys_"))
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval.ToUniversalTime().AddHours(timezone_offset);
                                    else
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval;

                                    // The named start and end date and time columns overwrite that
                                    // value with formatted text, as in ExportToExcel.
                                    if (columns[col].Name == "sys_end_date" || columns[col].Name == "sys_start_date")
                                    {
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval.ToUniversalTime().AddHours(timezone_offset).ToString("dd-MM-yyyy");
                                    }
                                    else if (columns[col].Name == "sys_start_time" || columns[col].Name == "sys_end_time")
                                    {
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval.ToUniversalTime().AddHours(timezone_offset).ToString("hh:mm:ss tt");
                                    }
                                }
                            }
                            else if (columns[col].Type == "Numeric")
                            {
                                // A value that parses as a number is written with conversion. Any
                                // other value, including a value label's text, is written as a
                                // string, so it is not lost.
                                double dblval;
                                bool p = double.TryParse(val, out dblval);
                                if (p)
                                    sheet.Cells[row + 1, col - startIndex].PutValue(val, true);
                                else
                                    sheet.Cells[row + 1, col - startIndex].Value = val;
                            }
                            else
                                sheet.Cells[row + 1, col - startIndex].Value = val;
                        }
                    }
                }

            }
            // Saved under the same folder rules as ExportToExcel, and only the name is returned.
            var outputName = FileUtil.AppendTimeStamp(SurveyCode + "-ValueLabelData-" + type + ".xlsx");
            string filename = "";
            if (SurveyCode.Contains("lorronexproject"))
            {
                filename = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Offline Survey Data", outputName);
            }
            else if (SurveyCode.Contains("lorronexonline"))
            {
                filename = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Online Survey Data", outputName);
            }
            else if (SurveyCode.Contains("lorronexqr"))
            {
                filename = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//QR Survey Data", outputName);
            }
            else
            {
                filename = FileUtil.JoinPaths(FileUtil.BaseDir, DirConst.TEMP, outputName);

            }
            workbook.Save(filename);

            return outputName;
        }

        /// <summary>
        /// Exports every non-deleted variable label as a column, with no exclusions, template or
        /// value labels. It always writes a header row 0 and the records from row 1. The workbook
        /// is saved in the TEMP directory under a timestamped "survey.xlsx" name, which is
        /// returned.
        /// </summary>
        public string ExportToExcelcsv(List<BsonDocument> data)
        {
            var survey = new SurveyDAL().GetDetails(SurveyCode);
            var timezone_offset = survey.TimezoneOffset != null ? (double)survey.TimezoneOffset.Value : 5.5;

            AsposeUtil.SetAsposeLicnew();
            // Unlike the other exports, no QuestCode fragments are filtered out, so the column
            // count and the sheet split can differ for the same survey.
            var columns = new VariableLabelDAL(SurveyCode).GetQueryable().Where(x => x.Deleted != true).ToList();
            Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook();

            int sheetCount = columns.Count / 16380;
            var sheet = workbook.Worksheets[0];
            for (int i = 0; i <= sheetCount; i++)
            {
                int startIndex = i * 16380;
                if (i > 0)
                {
                    workbook.Worksheets.Insert(i, Aspose.Cells.SheetType.Worksheet);
                    sheet = workbook.Worksheets[i];
                }
                int dataStart = 0;
                Aspose.Cells.Style dateStyle = workbook.CreateStyle();
                dateStyle.Custom = "m/d/yyyy";
                Aspose.Cells.StyleFlag dateFlag = new Aspose.Cells.StyleFlag();
                dateFlag.NumberFormat = true;

                Aspose.Cells.Style dateTimeStyle = workbook.CreateStyle();
                dateTimeStyle.Custom = "m/d/yyyy hh:mm:ss AM/PM";
                Aspose.Cells.StyleFlag dateTimeFlag = new Aspose.Cells.StyleFlag();
                dateTimeFlag.NumberFormat = true;
                for (int j = startIndex; j < (sheetCount == i ? columns.Count : startIndex + 16380); j++)
                {

                    sheet.Cells[dataStart, j - startIndex].Value = columns[j].Name;
                    if (columns[j].Type == "Date")
                    {
                        var range = sheet.Cells.Columns[j - startIndex];
                        range.ApplyStyle(dateStyle, dateFlag);
                    }
                    else if (columns[j].Type == "DateTime")
                    {
                        var range = sheet.Cells.Columns[j - startIndex];
                        range.ApplyStyle(dateTimeStyle, dateTimeFlag);
                    }
                }

                // Records start at list index 0 and are written to row + 1, right below the
                // header.
                for (int row = 0; row < data.Count; row++)
                {
                    var r = data[row];
                    for (int col = startIndex; col < (sheetCount == i ? columns.Count : startIndex + 16380); col++)
                    {
                        r.TryGetValue(columns[col].Name, out BsonValue value);
                        if (value != null && value != BsonNull.Value)
                        {
                            string val = value.ToString();
                            if (columns[col].Type == "DateTime" || columns[col].Type == "Date")
                            {
                                DateTime dtval;
                                bool p = DateTime.TryParse(val, out dtval);
                                if (p)
                                {
                                    // Only sys_ columns are shifted from UTC by the timezone
                                    // offset. Numeric values that fail to parse leave the cell
                                    // empty.
                                    if (columns[col].Name.StartsWith("sys_"))
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval.ToUniversalTime().AddHours(timezone_offset);
                                    else
                                        sheet.Cells[row + 1, col - startIndex].Value = dtval;
                                }
                            }
                            else if (columns[col].Type == "Numeric")
                            {
                                double dblval;
                                bool p = double.TryParse(val, out dblval);
                                if (p)
                                    sheet.Cells[row + 1, col - startIndex].PutValue(val, true);
                            }
                            else
                                sheet.Cells[row + 1, col - startIndex].Value = val;
                        }
                    }
                }

            }
            var outputName = FileUtil.AppendTimeStamp(SurveyCode + ".xlsx");

            var filename = FileUtil.JoinPaths(FileUtil.BaseDir, DirConst.TEMP, outputName);
            workbook.Save(filename);

            return outputName;
        }


        #region ExportExcel


        /// <summary>
        /// Writes cross-tab tables onto one worksheet, stacking them down the sheet. The layout is
        /// chosen by the flags of data[0] alone, so data must hold at least one table, and all
        /// tables are laid out the same way. If both flags are true, both layouts run, and the
        /// second continues below the first because start carries over.
        /// </summary>
        public string Excelcsv(List<Table> data)
        {
            Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook();
            var sheet = workbook.Worksheets[0];
            int start = 0;
            int newline = 0;
            int newrow = 0;

            Aspose.Cells.Style styler2 = new Aspose.Cells.Style();
            styler2.Font.IsBold = true;
            // Stub layout: a vertical list from Banners[0] only. The name is in column 0, then a
            // Total row with the first point's Base, then each label with its value, and the
            // percentage on the row below.
            if (data[0].stubActive == true)
            {
                foreach (var data1 in data)
                {
                    List<DataPoint> datapoint = data1.Banners[0].Values;
                    for (int i = 0; i < datapoint.Count; i++)
                    {
                        if (i == 0)
                        {
                            sheet.Cells[start, 0].Value = data1.Banners[0].Name;
                            sheet.Cells[start, 0].SetStyle(styler2);
                            sheet.Cells[start + 1, 0].Value = "Total";
                            sheet.Cells[start + 1, 0].SetStyle(styler2);
                            sheet.Cells[start + 1, 1].Value = datapoint[i].Base;
                        }
                        // newline equals i here, so label rows step by two. With start 0 and three
                        // points the labels fall in rows 2, 4 and 6, and the percentages in rows
                        // 3, 5 and 7.
                        sheet.Cells[i + start + 2 + newline, 0].Value = datapoint[i].Label;
                        sheet.Cells[i + start + 2 + newline, 0].SetStyle(styler2);
                        sheet.Cells[i + start + 2 + newline, 1].Value = data1.Banners[0].Values[i].Value;
                        sheet.Cells[i + start + 3 + newline, 1].Value = data1.Banners[0].Values[i].Perc + "%";
                        newline = newline + 1;
                    }
                    // Continuing that example, newline is 3, so newrow = 0 + 3 + 3 + 2 = 8 and the
                    // next table starts at row 9, after one blank row.
                    newrow = start + newline + datapoint.Count + 2;
                    start = newrow + 1;
                    newline = 0;
                }
            }



            // Banner layout: a horizontal table from Banners[0]. Stub names run across row start+1
            // and values across start+2, with percentages on start+3. Banners[0].Values must not
            // have more entries than Stubs, since each index j reads Stubs[j].
            if (data[0].bannerActive == true)
            {
                foreach (var data1 in data)
                {
                    for (int j = 0; j < data1.Banners[0].Values.Count; j++)
                    {
                        if (j == 0)
                        {
                            sheet.Cells[start, 0].Value = data1.Banners[0].Name;
                            sheet.Cells[start, 0].SetStyle(styler2);
                            sheet.Cells[start + 1, 0].Value = "Total";
                            sheet.Cells[start + 1, 0].SetStyle(styler2);
                            sheet.Cells[start + 2, 0].Value = data1.Banners[0].Base;
                        }
                        sheet.Cells[start + 1, j + 1].Value = data1.Stubs[j].Name;
                        sheet.Cells[start + 1, j + 1].SetStyle(styler2);
                        sheet.Cells[start + 2, j + 1].Value = data1.Banners[0].Values[j].Value;
                        sheet.Cells[start + 3, j + 1].Value = data1.Banners[0].Values[j].Perc + "%";
                    }
                    // Each table uses rows start to start+3, and start advances by 5. For example,
                    // start 0 moves to 5, leaving row 4 blank.
                    newrow = start + 3;
                    start = newrow + 2;
                }
            }

            // Full cross-tab: banner names across the header row and stubs down column 0. Each
            // banner's Values must have at least Stubs.Count entries.
            if (data[0].stubActive == false && data[0].bannerActive == false)
            {
                foreach (var data1 in data)
                {

                    for (int j = 0; j < data1.Stubs.Count; j++)
                    {
                        for (int i = 0; i < data1.Banners.Count; i++)
                        {
                            if (j == 0)
                            {
                                sheet.Cells[start, i + 1].Value = data1.Banners[i].Name;
                                sheet.Cells[start, i + 1].SetStyle(styler2);
                                sheet.Cells[start + 1, 0].Value = "Total";
                                sheet.Cells[start + 1, 0].SetStyle(styler2);
                                sheet.Cells[start + 1, i + 1].Value = data1.Banners[i].Base;
                            }
                            if (i == 0)
                            {
                                sheet.Cells[j + start + 2 + newline, 0].Value = data1.Stubs[j].Name;
                                sheet.Cells[j + start + 2 + newline, 0].SetStyle(styler2);
                            }
                            // The row is start + 2 + 2j, because newline equals j, and the
                            // percentage goes one row below. With start 0 and two stubs, values
                            // fall in rows 2 and 4 and percentages in rows 3 and 5.
                            sheet.Cells[j + start + 2 + newline, i + 1].Value = data1.Banners[i].Values[j].Value;
                            sheet.Cells[j + start + 3 + newline, i + 1].Value = data1.Banners[i].Values[j].Perc + "%";
                        }
                        newline = newline + 1;
                        // newrow ends as the last percentage row, 5 in that example.
                        newrow = j + start + 2 + newline;
                    }
                    // The next table starts two rows below its last row, at 7 in the example. When
                    // a table has no stubs, the previous newrow is reused.
                    start = newrow + 2;
                    newline = 0;
                }
            }

            // Saved in the TEMP directory under a timestamped name, which is returned.
            var outputName = FileUtil.AppendTimeStamp("ExportExcel.xlsx");
            var filename = FileUtil.JoinPaths(FileUtil.BaseDir, DirConst.TEMP, outputName);
            workbook.Save(filename);
            return outputName;
        }

        #endregion

        #region Import 

        /// <summary>
        /// Loads the first worksheet of a workbook into the live collection. Row 0 holds the
        /// headers, and each later row becomes a document tagged with TransId and Wave. On any
        /// failure, every document carrying this transId is deleted and the exception is rethrown.
        /// That removes batches already inserted, and also any other records that share the same
        /// transId.
        /// </summary>
        public void Import(string path, int wave, string pkCol, string transId)
        {
            // A null key column means the header named "_id" supplies the key.
            pkCol = pkCol == null ? PrimaryKey : pkCol;
            try
            {
                AsposeUtil.SetAsposeLic();
                List<BsonDocument> dataList = new List<BsonDocument>();
                using (Aspose.Cells.Workbook document = new Aspose.Cells.Workbook(path))
                {
                    var cells = document.Worksheets[0].Cells;
                    // MaxDataRow is the last row index holding data. Starting at 1 skips the
                    // header row, and a sheet with only headers inserts nothing.
                    for (int i = 1; i <= cells.MaxDataRow; i++)
                    {
                        BsonDocument data = new BsonDocument();
                        data.Add("TransId", transId);
                        data.Add("Wave", wave);
                        for (int j = 0; j <= cells.MaxDataColumn; j++)
                        {
                            string val = cells[i, j].StringValue;
                            string col = cells[0, j].StringValue;
                            if (col == pkCol)
                            {
                                // The key is made per wave: value "123" in wave 2 becomes _id
                                // "123_w2". The same respondent can therefore be imported in
                                // several waves, while repeating a key within a wave makes the
                                // insert fail and triggers the rollback.
                                data.Add("_id", val + "_w" + wave.ToString());
                                if (pkCol != PrimaryKey)
                                    data.Add(pkCol, val);
                            }
                            else
                            {
                                // A value that parses as a float is stored as a double. Anything
                                // else is stored as trimmed text, and null cell values are
                                // skipped. Header names pass through MongoDbUtil.FormatColumnName
                                // before becoming field names.
                                bool p = float.TryParse(val, out var n);
                                if (val != null)
                                    data.Add(new BsonElement(MongoDbUtil.FormatColumnName(col), p ? (BsonValue)Convert.ToDouble(val) : val.Trim()));
                            }
                        }
                        dataList.Add(data);
                        // Rows are inserted in batches of 50, and the remainder is flushed after
                        // the loop.
                        if (dataList.Count >= 50)
                        {
                            Collection.InsertMany(dataList);
                            dataList.Clear();
                        }
                    }
                    if (dataList.Count > 0)
                        Collection.InsertMany(dataList);
                }
            }
            catch (Exception)
            {
                // Rollback relies on the TransId stamped on every imported row.
                var filter = new BsonDocument("TransId", transId);
                Collection.DeleteMany(filter);
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Returns an anonymous pair, the enumerator id and the answer, for each record that has
        /// the field qId. It optionally narrows the records first with a filter passed as a string
        /// to the aggregation Match stage.
        /// </summary>
        public List<dynamic> GetDetailsByQId(string qId, string filters = null)
        {
            var finalFilter = Collection.Aggregate();
            if (filters != null) finalFilter = finalFilter.Match(filters);
            // The whole matched set is loaded with ToList before the Contains check, so the field
            // test and the projection run in memory rather than on the server.
            var entity = finalFilter.ToList().Where(x => x.Contains(qId))
                .Select(x => new
                {
                    enumeratorId = x["sys_user_id"],
                    q = x[qId]
                }).ToList<dynamic>();
            return entity;
        }
    }
}
