/*
 * Imports the rows of the first worksheet of an uploaded spreadsheet into a survey's ExternalData
 * MongoDB collection as loose BSON documents, and offers simple reads of that collection. Import
 * decodes the base64 upload into a temporary .xlsx and reads it with Aspose.Cells. It tags every
 * document with a transaction id so that a failed import can be undone by deleting that id.
 */
using Aldabex.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using Aldabex.PollStudio.Helpers;
using Aspose.Cells;
using MongoDB.Driver.Linq;

namespace Aldabex.PollStudio.DAL
{
    public class ExternalDataDAL
    {
        protected string SurveyCode;
        protected AuthUser User;

        public static readonly string CollectionName = "ExternalData";

        public readonly IMongoCollection<BsonDocument> Collection;
        public readonly string PrimaryKey = "_id";

        public ExternalDataDAL(string surveyCode, AuthUser user = null)
        {
            SurveyCode = surveyCode;
            User = user;
            Collection = MongoDbUtil.GetCollection<BsonDocument>(CollectionName, surveyCode);
        }

        public IMongoQueryable<BsonDocument> GetQueryable()
        {
            IMongoQueryable<BsonDocument> result = Collection.AsQueryable();
            return result;
        }

        public BsonDocument GetDetails(string id)
        {
            BsonDocument result = Collection.Find(Builders<BsonDocument>.Filter.Eq("_id", id)).FirstOrDefault();
            return result;
        }

        public List<string> GetFields()
        {
            // Field names come from whichever document the server returns first for an empty
            // filter, so fields found only in other documents are not listed; an empty collection
            // gives an empty list.
            BsonDocument result = Collection.Find(new BsonDocument()).FirstOrDefault();
            if (result == null)
                return new List<string>();
            return result.Names.ToList();
        }

        public void Import(FileToUpload file, string transId)
        {
            // A null or empty Src makes the call do nothing: no file is saved and nothing is
            // written.
            if (!string.IsNullOrEmpty(file.Src))
            {
                var bytes = FileUtil.Base64ToBytesArray(file.Src);

                var fileName = "Trans_" + Guid.NewGuid() + ".xlsx";
                var path = FileUtil.SaveFile(bytes, fileName, DirConst.TEMP);

                try
                {
                    AsposeUtil.SetAsposeLic();

                    List<BsonDocument> data = new List<BsonDocument>();
                    using (Workbook wb = new Workbook(path))
                    {
                        Aspose.Cells.Cells cells = wb.Worksheets[0].Cells;
                        // Row 0 holds the headers, so data starts at row 1; with only a header row
                        // MaxDataRow is 0 and no documents are made.
                        for (int i = 1; i <= cells.MaxDataRow; i++)
                        {
                            BsonDocument dataR = new BsonDocument();
                            dataR.Add("TransId", transId);
                            dataR.Add("_id", Guid.NewGuid().ToString());
                            for (int j = 0; j <= cells.MaxDataColumn; j++)
                            {
                                string str = cells[i, j].StringValue;
                                // Values are keyed by the header after FormatColumnName; the
                                // indexer adds or replaces, so headers that format alike keep the
                                // later column's value.
                                string columnName = cells[0, j].StringValue;
                                columnName = MongoDbUtil.FormatColumnName(columnName);
                                if (str != null) dataR[columnName] = str.Trim();
                                else dataR[columnName] = BsonNull.Value;
                            }

                            data.Add(dataR);

                            // Flushes every 50 rows: 120 rows give inserts of 50, 50, then the
                            // remaining 20 below.
                            if (data.Count >= 50)
                            {
                                Collection.InsertMany(data);
                                data.Clear();
                            }
                        }

                        if (data.Count > 0)
                            Collection.InsertMany(data);   // Insert imported data
                    }
                }
                catch (Exception)
                {
                    // Also removes batches inserted before the failure, then rethrows.
                    BsonDocument filter = new BsonDocument{
                        { "TransId", transId }
                    };
                    Collection.DeleteMany(filter);
                    throw;
                }
                finally
                {
                    // Deletes the temporary copy whether the import succeeded or threw.
                    System.IO.File.Delete(path);
                }
            }
        }
    }
}
