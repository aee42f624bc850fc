/*
 * Runs ResponseDAL and DataDAL against the test database. Each test sets up a survey, mostly with
 * TestDb.MakeSurvey, and saves answer maps built by TestDb.Response. It then reads the stored
 * records back through DataDAL, the history collection, the interview file records or
 * GetFilledResponses. Save's result carries the new record's id under sys_resp_id, and later calls
 * use that id to update, look up or check the record. Each test uses its own survey code, so their
 * records and files stay apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace BackEnd.Tests
{
    public class ResponseTests
    {
        /// <summary>
        /// Base64 body of the image attached to IMG in the first test, which decodes it again to
        /// compare with the bytes written to disk.
        /// </summary>
        private static readonly string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        /// <summary>
        /// Saves one answer map through a fresh ResponseDAL and parses the sys_resp_id entry of
        /// Save's result as an int, so tests can read the record by that id.
        /// </summary>
        private static int Save(string survey, Dictionary<string, Question> map, bool isSync = false)
        {
            var result = new ResponseDAL(survey).Save(map, isSync);
            return int.Parse(result["sys_resp_id"]);
        }

        [Fact]
        public void Save_InsertsNumberedResponsesWithHistoryAndTheImageFile()
        {
            TestDb.MakeSurvey("RS1");
            var map = TestDb.Response("uid-1", 1, "2", "4", new[] { 1, 3 }, "fine");
            // The attachment name carries the uid, but the stored file is renamed with the
            // response id (1_IMG_1.jpg), while the record keeps the name as sent.
            map["IMG"].Attachment = new InterviewFile { Name = "uid-1_IMG_1.jpg", Src = "data:image/png;base64," + Png, ContentType = "image/png" };

            // Ids are numbered from 1 in order of saving within the survey: the first response
            // gets 1, the second 2.
            Assert.Equal(1, Save("RS1", map));
            Assert.Equal(2, Save("RS1", TestDb.Response("uid-2", 1, "1", "5", new[] { 2 })));

            var doc = new DataDAL("RS1").GetDetails(1);
            // Answers are stored typed: the single choice Q1 as an int, the numeric Q2 as a
            // double.
            Assert.Equal(2, doc["Q1"].AsInt32);
            Assert.Equal(4.0, doc["Q2"].AsDouble);
            // The chosen Q3 choices {1, 3} become one 0/1 field per choice: Q3_1=1, Q3_2=0,
            // Q3_3=1.
            Assert.Equal(new BsonValue[] { 1, 0, 1 }, new[] { doc["Q3_1"], doc["Q3_2"], doc["Q3_3"] });
            Assert.Equal(1, doc["G1_r1"].AsInt32);
            Assert.Equal("uid-1_IMG_1.jpg", doc["IMG"].AsString);
            Assert.Equal("int1", doc["sys_user_id"].AsString);
            // One save leaves exactly one history entry under its sys_resp_id.
            Assert.Equal(1, new DataDAL("RS1").HistoryCollection.Find(Builders<BsonDocument>.Filter.Eq("sys_resp_id", 1)).ToList().Count);
            // Single() requires exactly one file record across both saves, so the second response
            // added none.
            var file = new InterviewFileDAL("RS1").GetQueryable().Single();
            Assert.Equal("1_IMG_1.jpg", file.Name);
            Assert.Equal("IMG", file.QuestCode);
            // The data URL's base64 body is decoded and written under the survey's interview files
            // directory with the renamed file name.
            Assert.Equal(Convert.FromBase64String(Png), File.ReadAllBytes(Path.Combine(FileUtil.GetInterviewFilesDir("RS1"), "1_IMG_1.jpg")));
        }

        [Fact]
        public void Save_UpdatesByRespIdAndSyncsByUid()
        {
            TestDb.MakeSurvey("RS2");
            var first = TestDb.Response("uid-a", 0, "1", "3", new int[0]);
            first["sys_last_quest"].Answer = null;
            int respId = Save("RS2", first);

            // Passing respId updates that record in place; this is allowed because the first save
            // used 0 as TestDb.Response's second argument.
            new ResponseDAL("RS2").Save(TestDb.Response("uid-a", 1, "2", "5", new[] { 2 }, respId: respId));
            // With isSync the record is matched by uid, and Save returns the existing id. This
            // goes through although the record now holds a save made with 1, which the respId path
            // refuses.
            Assert.Equal(respId, Save("RS2", TestDb.Response("uid-a", 1, "2", "2", new[] { 3 }, "synced"), true));
            // Sync takes a batch of maps; uid-b is new, so it adds a record the assertions below
            // don't read.
            new ResponseDAL("RS2").Sync(new List<Dictionary<string, Question>> { TestDb.Response("uid-b", 1, "1", "1", new[] { 1 }) });

            var data = new DataDAL("RS2");
            // The values are those of the sync save (Q2 2, Q4 "synced"), so it overwrote the
            // respId update.
            Assert.Equal(2.0, data.GetDetails(respId)["Q2"].AsDouble);
            Assert.Equal("synced", data.GetDetails(respId)["Q4"].AsString);
            Assert.True(data.GetDetails(respId).Contains("sys_synced_server"));
            // Three history entries for one record: the first save, the respId update and the sync
            // save each add one.
            Assert.Equal(3, data.HistoryCollection.Find(Builders<BsonDocument>.Filter.Eq("sys_resp_id", respId)).ToList().Count);
        }

        [Fact]
        public void Save_RefusesACompletedResponseAndAnUnknownRespId()
        {
            TestDb.MakeSurvey("RS3");
            int respId = Save("RS3", TestDb.Response("uid-c", 1, "1", "3", new int[0]));

            // A record saved with 1 as second argument can't be saved again by respId; the message
            // is fixed text.
            var filled = Assert.Throws<CustomException>(() => new ResponseDAL("RS3").Save(TestDb.Response("uid-c", 1, "1", "3", new int[0], respId: respId)));
            Assert.Equal("Survey already filled. Please close the survey.", filled.Message);
            // An unknown respId is refused with its number in the message, 99 here.
            var unknown = Assert.Throws<CustomException>(() => new ResponseDAL("RS3").Save(TestDb.Response("uid-d", 0, "1", "3", new int[0], respId: 99)));
            Assert.Equal("Resp Id 99 does not exist", unknown.Message);
        }

        [Fact]
        public void GetFilledResponses_PutsTheAnswersBackIntoTheQuestionnaire()
        {
            TestDb.MakeSurvey("RS4");
            var map = TestDb.Response("uid-f", 1, "3", "4", new[] { 2 }, "ok");
            map["Q1"].OtherAnswer = "Neither";
            int respId = Save("RS4", map);

            // Finds the record by one field and value and returns the questionnaire with the
            // stored answers put back into its questions.
            var filled = new ResponseDAL("RS4").GetFilledResponses("sys_uid", "uid-f");
            var questions = filled.GetQuestionMap();
            Assert.Equal("3", questions["Q1"].Answer);
            Assert.Equal("Neither", questions["Q1"].OtherAnswer);
            Assert.Equal("4", questions["Q2"].Answer);
            // Stored 0/1 choice fields become Selected flags: only choice 2 of Q3 is true.
            Assert.Equal(new bool?[] { false, true, false }, questions["Q3"].Choices.Select(x => x.Selected));
            Assert.Equal("1", questions["G1"].Rows[0].Answer);
            // The record's id comes back as the answer of the sys_resp_id question, as a string.
            Assert.Equal(respId.ToString(), questions["sys_resp_id"].Answer);

            // The record is found although its sys_uid is not "nobody". So not every key of the
            // dictionary has to match; Q4 is the key named in the list.
            var byKeys = new ResponseDAL("RS4").GetFilledResponses(new Dictionary<string, string> { { "sys_uid", "nobody" }, { "Q4", "ok" } }, new List<string> { "Q4" });
            Assert.Equal("ok", byKeys.GetQuestionMap()["Q4"].Answer);
            // No match gives null rather than an empty questionnaire.
            Assert.Null(new ResponseDAL("RS4").GetFilledResponses("sys_uid", "nobody"));
        }

        [Fact]
        public void Save_GivesEachStartFieldItsOwnValueFromStartxDeviceInAProjectSurvey()
        {
            TestDb.MakeSurvey("anubhavproject1");
            var map = TestDb.Response("uid-p", 1, "1", "3", new int[0]);
            // The three start fields are removed so their values must come from the StartxDevice
            // answer.
            foreach (var key in new[] { "sys_start_device", "sys_start_date", "sys_start_time" })
                map.Remove(key);
            map["StartxDevice"] = new Question { Code = "StartxDevice", Type = "OpenEnd", Answer = "2024-01-31T10:00:00Z" };

            var doc = new DataDAL("anubhavproject1").GetDetails(Save("anubhavproject1", map, true));

            // From the one ISO timestamp, sys_start_device is stored as a date, sys_start_date as
            // day-month-year text and sys_start_time as 12-hour text with AM/PM. StartxDevice
            // keeps its own text.
            Assert.Equal(new DateTime(2024, 1, 31, 10, 0, 0, DateTimeKind.Utc), doc["sys_start_device"].ToUniversalTime());
            Assert.Equal("31-01-2024", doc["sys_start_date"].AsString);
            Assert.Equal("10:00:00 AM", doc["sys_start_time"].AsString);
            Assert.Equal("2024-01-31T10:00:00Z", doc["StartxDevice"].AsString);
        }

        [Fact]
        public void GetFilledResponses_SkipsFieldsTheRecordLacksAndReadsEachGridColumnApart()
        {
            // Questionnaire built by hand so the record can lack fields: HS has no stored field,
            // grid G stores only row 1, and grid K is column-directed with ten open-end columns.
            var questionnaire = new Questionnaire
            {
                Config = new SurveyConfig(),
                Questions = new List<Question>
                {
                    new Question { Code = "HS", Type = "HotSpot" },
                    new Question { Code = "G", Type = "Grid", Direction = "Row", Rows = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1", Type = "SingleSelect" }, new ChoiceRowCol { Code = "2", Type = "SingleSelect" } }, Columns = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1" } } },
                    new Question { Code = "K", Type = "Grid", Direction = "Column", Rows = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1" } }, Columns = Enumerable.Range(1, 10).Select(x => new ChoiceRowCol { Code = x.ToString(), Type = "OpenEnd" }).ToList() }
                }
            };
            // The questionnaire JSON is written to the project directory under the survey code,
            // and the survey entry is saved, before the record is read back.
            Directory.CreateDirectory(FileUtil.GetProjectDir("RS9"));
            File.WriteAllText(Path.Combine(FileUtil.GetProjectDir("RS9"), "RS9.json"), Newtonsoft.Json.JsonConvert.SerializeObject(questionnaire));
            new SurveyDAL().Save(new Survey { Code = "RS9" });
            var record = new BsonDocument { { "_id", 1 }, { "sys_uid", "uid-k" }, { "G_r1", 1 } };
            // Ten fields K_r1_c1 to K_r1_c10 put a two-digit column name next to one that is its
            // prefix.
            for (int c = 1; c <= 10; c++)
                record["K_r1_c" + c] = "a" + c;
            new DataDAL("RS9").Collection.InsertOne(record);

            var questions = new ResponseDAL("RS9").GetFilledResponses("sys_uid", "uid-k").GetQuestionMap();

            // HotSpot with no field in the record keeps an empty Answers list.
            Assert.Empty(questions["HS"].Answers);
            // Row 2 of G, absent from the record, stays null instead of failing the read.
            Assert.Equal(new[] { "1", null }, questions["G"].Rows.Select(x => x.Answer));
            // Column 1 yields only a1, not a10, although K_r1_c10 begins with K_r1_c1.
            Assert.Equal(new[] { "1=a1" }, questions["K"].Columns[0].Cells.Select(x => x.Code + "=" + x.Answer));
        }

        [Fact]
        public void CheckQuotaAndSaveOrders_MarkTheQuotaAndStoreTheOrder()
        {
            TestDb.MakeSurvey("RS5");
            // Two saved responses both answered Q1 = 2, as does the map checked below.
            Save("RS5", TestDb.Response("uid-q1", 1, "2", "3", new int[0]));
            Save("RS5", TestDb.Response("uid-q2", 1, "2", "3", new int[0]));
            var map = TestDb.Response("uid-q3", 0, "2", "3", new int[0]);
            map["Q1"].IsQuota = true;
            map["Q1"].Choices[0].Quota = 5;
            map["Q1"].Choices[1].Quota = 1;
            map["Q1Quota2"] = new Question { Code = "Q1Quota2" };

            // With choice 2's quota at 1, CheckQuota returns 1 and writes "2" into Q1Quota2.
            // Raising that quota to 5 makes it write "1" instead.
            Assert.Equal(1, new ResponseDAL("RS5").CheckQuota("RS5", map));
            Assert.Equal("2", map["Q1Quota2"].Answer);
            map["Q1"].Choices[1].Quota = 5;
            new ResponseDAL("RS5").CheckQuota("RS5", map);
            Assert.Equal("1", map["Q1Quota2"].Answer);

            // SaveOrders writes the order string into field C1_ConList of the record with id 1.
            new ResponseDAL("RS5").SaveOrders("C1", 1, "3,1,2");
            Assert.Equal("3,1,2", new DataDAL("RS5").GetDetails(1)["C1_ConList"].AsString);
        }

        [Fact]
        public void ConvertJpgToBase64_NamesEachFileAndItsRespId()
        {
            // Fresh directory per run under TestDb.BaseDir, so earlier jpg files can't join the
            // result.
            var dir = Path.Combine(TestDb.BaseDir, "jpgs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "12_Q5.jpg"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(dir, "13_Q5.jpg"), new byte[] { 4 });
            TestDb.Init();

            // Sorted by filename because the directory listing order is not fixed.
            var images = new ResponseDAL("RS6").ConvertJpgToBase64(dir).OrderBy(x => x.filename).ToList();

            // Each file's name without .jpg is its filename, and the part before the underscore
            // its resp_Id.
            Assert.Equal(new[] { "12_Q5", "13_Q5" }, images.Select(x => x.filename));
            Assert.Equal(new[] { "12", "13" }, images.Select(x => x.resp_Id));
            // The bytes 1, 2, 3 encode to AQID behind a JPEG data-URL prefix.
            Assert.Equal("data:image/jpeg;base64,AQID", images[0].base64);
        }

        [Fact]
        public void DeleteUndeleteAndChangeStatus_MoveAndMarkRecords()
        {
            TestDb.MakeSurvey("RS7");
            Save("RS7", TestDb.Response("uid-1", 1, "1", "3", new int[0]));
            Save("RS7", TestDb.Response("uid-2", 2, "2", "4", new int[0]));
            var data = new DataDAL("RS7");

            // Unknown ids delete nothing and return 0; one known id among unknown ones counts 1.
            Assert.Equal(0, data.Delete(new[] { 50, 51 }, "t0"));
            Assert.Equal(1, data.Delete(new[] { 1, 50 }, "t1"));
            // A deleted record is no longer returned by GetDetails.
            Assert.Null(data.GetDetails(1));
            Assert.Equal(1, data.Undelete(new[] { 1 }));
            // Undelete brings the record back with sys_deleted_transid set to BSON null rather
            // than removed.
            Assert.Equal(BsonNull.Value, data.GetDetails(1)["sys_deleted_transid"]);
            // ChangeStatus returns the number of records changed, here both.
            Assert.Equal(1, data.ChangeStatus(new[] { 1, 2 }, 2));
            Assert.Equal(2, data.GetDetails(2)["sys_survey_status"].AsInt32);
        }

        [Fact]
        public void GetDetailsByQId_GivesEachInterviewersAnswer()
        {
            TestDb.MakeSurvey("RS8");
            Save("RS8", TestDb.Response("uid-1", 1, "1", "3", new int[0]));
            Save("RS8", TestDb.Response("uid-2", 1, "2", "4", new int[0]));

            // The second argument is a MongoDB JSON filter; only uid-2's record has Q2 above 3.
            var answers = new DataDAL("RS8").GetDetailsByQId("Q1", "{ Q2: { $gt: 3 } }");

            var answer = Assert.Single(answers);
            // Result items are read by reflection, by the property names enumeratorId and q.
            Assert.Equal("int1", answer.GetType().GetProperty("enumeratorId").GetValue(answer).ToString());
            Assert.Equal(2, answer.GetType().GetProperty("q").GetValue(answer).AsInt32);
        }
    }
}
