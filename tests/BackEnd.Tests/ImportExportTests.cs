/*
 * Tests importing spreadsheets into the survey store and exporting stored responses as Excel, CSV,
 * SPSS and translation files. Import tests build sheets in memory with the Sheets helper, pass
 * them to the DAL classes and read the stored documents back. Export tests share one survey,
 * seeded only when response 1 is absent, so reruns against the same database reuse its rows. Each
 * test class uses its own survey codes so that rows written by one test don't change another's
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    public class ImportTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so TestDb.Init runs before every import
        /// test.
        /// </summary>
        public ImportTests()
        {
            TestDb.Init();
        }

        [Fact]
        public void ImportUsers_AddsNewUsersAndUpdatesOnlyWhenAsked()
        {
            var header = new object[] { "Name", "UserName", "Email", "Client", "Role", "Password", "Projects" };
            var first = Sheets.Write("Users", header, new object[] { "Kiran", "kiran", "k@example.org", "acme", "admin", "pw1", "S1, S2" });
            // The second sheet repeats the first user with a changed name and password, adds a new
            // user, and includes a user who was already saved directly through the DAL.
            var second = Sheets.Write("Users", header, new object[] { "Kiran K", "kiran", "k@example.org", "acme", "admin", "pw2", "" }, new object[] { "Lata", "lata", "l@example.org", "acme", "admin", "pw3", "S1" }, new object[] { "Mohan", "mohan", "m@example.org", "acme", "admin", "pw4", "" });
            var saved = new AuthUser { UserName = "mohan", Name = "Mohan" };
            AuthUserDAL.Save(saved, false);

            // The Projects cell "S1, S2" becomes the SurveyIds list S1 and S2, split on the comma
            // with the space dropped.
            AuthUserDAL.Import(new FileToUpload { Src = Sheets.Base64(first) });
            Assert.Equal(new[] { "S1", "S2" }, AuthUserDAL.Find("kiran", "pw1").SurveyIds);
            // Without the update flag, a user name that already exists keeps its stored name,
            // while new user names are still added.
            AuthUserDAL.Import(new FileToUpload { Src = Sheets.Base64(second) });
            Assert.Equal("Kiran", AuthUserDAL.GetDetails("kiran").Name);
            Assert.NotNull(AuthUserDAL.Find("lata", "pw3"));

            // With the update flag, the existing user takes the sheet's name and password. The
            // user saved beforehand gains the sheet's email, checked through its stored Id.
            AuthUserDAL.Import(new FileToUpload { Src = Sheets.Base64(second) }, true);
            Assert.Equal("Kiran K", AuthUserDAL.GetDetails("kiran").Name);
            Assert.NotNull(AuthUserDAL.Find("kiran", "pw2"));
            Assert.Equal("m@example.org", AuthUserDAL.GetDetails(saved.Id).Email);
            // A null upload is turned down with a CustomException.
            Assert.Throws<CustomException>(() => AuthUserDAL.Import(null));
        }

        [Fact]
        public void ImportQuestionsAndLabels_AddsOnlyNewRowsAndSetsValueLabels()
        {
            var questions = new QuestionDAL("IM1");
            questions.Save(new Quest { Code = "Q1", Text = "Old", Type = "OpenEnd", Order = 1 });
            // Codes match regardless of case: "q1" counts as the existing Q1, so its text stays
            // "Old". Only Q2 is added, stamped with the transaction id "t1".
            questions.Import(Sheets.Write("Questions", new object[] { "CODE", "TEXT", "TYPE" }, new object[] { "q1", "New", "OpenEnd" }, new object[] { "Q2", "Age", "OpenEnd" }), "t1");
            Assert.Equal(new[] { "Q1:Old", "Q2:Age" }, questions.GetList().Select(x => x.Code + ":" + x.Text));
            Assert.Equal("t1", questions.GetDetails("Q2").TransId);

            var variables = new VariableLabelDAL("IM1");
            // Variables and their value labels come from separate sheets, joined on the VARIABLE
            // column. A variable with no rows in the value-label sheet keeps ValueLabels null, not
            // an empty list.
            variables.Import(Sheets.Write("VariableLabels", new object[] { "VARIABLE", "LABEL", "TYPE", "QuestCode" }, new object[] { "Q2", "Age", "Numeric", "Q2" }, new object[] { "Q3", "Gender", "Numeric", "Q3" }), "t2");
            variables.ImportValueLabels(Sheets.Write("ValueLabels", new object[] { "VARIABLE", "VALUE", "LABEL" }, new object[] { "Q3", 1, "Male" }, new object[] { "Q3", 2, "Female" }), "t3");

            Assert.Equal(new[] { "Q2", "Q3" }, variables.GetList().Select(x => x.Name));
            Assert.Equal(new[] { "1:Male", "2:Female" }, variables.GetDetails("Q3").ValueLabels.Select(x => x.Value + ":" + x.Label));
            Assert.Null(variables.GetDetails("Q2").ValueLabels);
        }

        [Fact]
        public void ImportData_KeysRowsByWaveAndReadsTheLastColumn()
        {
            var data = new DataDAL("IM2");
            // Each document id is the key column's value plus "_w" and the wave number, so key
            // "1043" in wave 2 becomes "1043_w2". A dot in a header becomes an underscore, numbers
            // are stored as doubles, and "n/a" stays a string.
            data.Import(Sheets.Write("Data", new object[] { "RID", "City.Name", "Score" }, new object[] { "1043", "Pune", 42 }, new object[] { "1044", "Agra", "n/a" }), 2, "RID", "tr1");

            var doc = data.Collection.Find(Builders<BsonDocument>.Filter.Eq("_id", "1043_w2")).Single();
            Assert.Equal("1043", doc["RID"].AsString);
            Assert.Equal("Pune", doc["City_Name"].AsString);
            Assert.Equal(42.0, doc["Score"].AsDouble);
            Assert.Equal(2, doc["Wave"].AsInt32);
            Assert.Equal("n/a", data.Collection.Find(Builders<BsonDocument>.Filter.Eq("_id", "1044_w2")).Single()["Score"].AsString);

            // With no key column given, the sheet's own "_id" column supplies the key, still with
            // the wave suffix added.
            data.Import(Sheets.Write("Data", new object[] { "_id", "Score" }, new object[] { "2001", 7 }), 3, null, "tr2");
            Assert.Equal(7.0, data.Collection.Find(Builders<BsonDocument>.Filter.Eq("_id", "2001_w3")).Single()["Score"].AsDouble);
        }

        [Fact]
        public void ImportData_ThatFailsLeavesNoRowsOfItsTransId()
        {
            // Keys 1 to 54 are followed by a repeat of key "3", so the duplicate id makes the
            // insert fail partway through the sheet.
            var rows = new List<object[]> { new object[] { "RID", "Score" } };
            rows.AddRange(Enumerable.Range(1, 54).Select(i => new object[] { i.ToString(), i }));
            rows.Add(new object[] { "3", 99 });
            var data = new DataDAL("IM3");

            Assert.ThrowsAny<MongoException>(() => data.Import(Sheets.Write("Data", rows.ToArray()), 1, "RID", "bad"));

            // Rows written before the failure are removed again, so none tagged with the failed
            // transaction id remain.
            Assert.Empty(data.Collection.Find(Builders<BsonDocument>.Filter.Eq("TransId", "bad")).ToList());
        }

        [Fact]
        public void ExternalData_IsImportedAndFoundByGetFilledResponses()
        {
            TestDb.MakeSurvey("IM4");
            var external = new ExternalDataDAL("IM4");
            // A "$" in front of a header is dropped on import, so "$Q2" is stored as field Q2.
            external.Import(new FileToUpload { Src = Sheets.Base64(Sheets.Write("Data", new object[] { "Mobile", "Q4", "$Q2" }, new object[] { "98450", "from panel", "7" })) }, "x1");

            // GetFields lists TransId and _id ahead of the sheet's own columns.
            Assert.Equal(new[] { "TransId", "_id", "Mobile", "Q4", "Q2" }, external.GetFields());
            var id = external.GetQueryable().First()["_id"].AsString;
            Assert.Equal("98450", external.GetDetails(id)["Mobile"].AsString);
            // Looking responses up by a field value returns the external row as answers keyed by
            // question code.
            var filled = new ResponseDAL("IM4").GetFilledResponses("Mobile", "98450");
            Assert.Equal("from panel", filled.GetQuestionMap()["Q4"].Answer);
            Assert.Equal("7", filled.GetQuestionMap()["Q2"].Answer);
        }
    }

    public class ExportTests
    {
        private readonly List<BsonDocument> _data;

        /// <summary>
        /// Seeds EX1 once with two responses. The second has a 300-character open end, to check
        /// that long text survives each export. A deleted variable is also added, which the exports
        /// below must leave out.
        /// </summary>
        public ExportTests()
        {
            TestDb.MakeSurvey("EX1");
            if (new DataDAL("EX1").GetDetails(1) == null)
            {
                new ResponseDAL("EX1").Save(TestDb.Response("uid-1", 1, "2", "4", new[] { 1, 3 }, "fine"));
                new ResponseDAL("EX1").Save(TestDb.Response("uid-2", 1, "7", "5", new[] { 2 }, new string('r', 300)));
                new VariableLabelDAL("EX1").Save(new VariableLabel { Name = "Gone", Label = "Deleted variable", Type = "Numeric", Deleted = true });
            }
            _data = new DataDAL("EX1").GetQueryable().ToList();
        }

        [Fact]
        public void ExportToExcel_WritesAColumnPerVariable()
        {
            var sheet = Sheets.Read(Sheets.Temp(new DataDAL("EX1").ExportToExcel(_data, "raw")));

            Assert.Equal(new[] { "1", "2" }, Sheets.Column(sheet, "sys_resp_id"));
            Assert.Equal(new[] { "2", "7" }, Sheets.Column(sheet, "Q1"));
            // A multi-select gets one 0/1 column per code. Response 1 chose codes 1 and 3, so Q3_1
            // is 1; response 2 chose only code 2, so Q3_1 is 0.
            Assert.Equal(new[] { "1", "0" }, Sheets.Column(sheet, "Q3_1"));
            Assert.Equal(new[] { "fine", new string('r', 300) }, Sheets.Column(sheet, "Q4"));
            Assert.Equal(new[] { "31-01-2024", "31-01-2024" }, Sheets.Column(sheet, "sys_start_date"));
            // Elapsed time is written as days, hours, minutes and seconds.
            Assert.Equal(new[] { "0D:0H:12M:30S", "0D:0H:12M:30S" }, Sheets.Column(sheet, "sys_elapsed_time"));
        }

        [Fact]
        public void ExportToValueLabelExcel_WritesLabelsAndAnEmptyCellForACodeWithoutOne()
        {
            var sheet = Sheets.Read(Sheets.Temp(new DataDAL("EX1").ExportToValueLabelExcel(_data, "labels")));

            // Response 2 answered Q1 with code 7, which has no value label, so the label export
            // leaves that cell empty rather than writing the code.
            Assert.Equal(new[] { "Female", "" }, Sheets.Column(sheet, "Q1"));
            Assert.Equal(new[] { "Yes", "No" }, Sheets.Column(sheet, "Q3_1"));
            Assert.Equal(new[] { "Complete", "Complete" }, Sheets.Column(sheet, "sys_survey_status"));
        }

        [Fact]
        public void ExportToExcelcsv_WritesEveryColumn()
        {
            var sheet = Sheets.Read(Sheets.Temp(new DataDAL("EX1").ExportToExcelcsv(_data)));

            // There is one column per variable except the deleted one, hence the count minus one.
            Assert.Equal(new VariableLabelDAL("EX1").GetList().Count - 1, sheet[0].Length);
            Assert.DoesNotContain("Gone", sheet[0]);
            Assert.Equal(new[] { "4", "5" }, Sheets.Column(sheet, "Q2"));
        }

        [Fact]
        public void Excelcsv_WritesBannersTotalsValuesAndPercentages()
        {
            var table = new Table { Stubs = { new Stub { Name = "Yes" }, new Stub { Name = "No" } } };
            table.Banners.Add(new Banner { Name = "Total", Base = 10, Values = { new DataPoint { Value = 6, Perc = 60 }, new DataPoint { Value = 4, Perc = 40 } } });
            var second = new Table { Stubs = { new Stub { Name = "A" } } };
            second.Banners.Add(new Banner { Name = "Male", Base = 7, Values = { new DataPoint { Value = 7, Perc = 100 } } });

            var sheet = Sheets.Read(Sheets.Temp(new DataDAL("EX1").Excelcsv(new List<Table> { table, second })));

            // Each table opens with a row of banner names and then a Total row of bases. Each stub
            // then gets a count row followed by a percentage row, which has an empty first cell
            // and a "%" suffix. The first table fills rows 0 to 5, and the second starts at row 7,
            // one row further on.
            Assert.Equal(new[] { "", "Total" }, sheet[0]);
            Assert.Equal(new[] { "Total", "10" }, sheet[1]);
            Assert.Equal(new[] { "Yes", "6" }, sheet[2]);
            Assert.Equal(new[] { "", "60%" }, sheet[3]);
            Assert.Equal(new[] { "No", "4" }, sheet[4]);
            Assert.Equal(new[] { "", "40%" }, sheet[5]);
            Assert.Equal(new[] { "", "Male" }, sheet[7]);
            Assert.Equal(new[] { "A", "7" }, sheet[9]);
        }

        [Fact]
        public void DownloadSpss_WritesASavFileThatPsppReads()
        {
            var sav = Sheets.Temp(new SpssDAL("EX1").DownloadSpss(_data, "spss"));
            var csv = sav + ".csv";

            // Needs the pspp-convert tool on the machine to turn the .sav file into CSV. The plain
            // comma split below works only because no tested value contains a comma.
            Process.Start(new ProcessStartInfo("pspp-convert", "\"" + sav + "\" \"" + csv + "\"") { UseShellExecute = false }).WaitForExit();

            var lines = File.ReadAllLines(csv).Select(x => x.Split(',')).ToArray();
            Assert.DoesNotContain("Gone", lines[0]);
            Assert.Equal(new[] { "2", "7" }, Sheets.Column(lines, "Q1"));
            Assert.Equal(new[] { "fine", new string('r', 300) }, Sheets.Column(lines, "Q4"));
            Assert.Equal(new[] { "31-01-2024", "31-01-2024" }, Sheets.Column(lines, "sys_start_date"));
        }

        [Fact]
        public void DownloadLabeledExcel_ShowsLabelsAndCodesWhenAskedForValues()
        {
            var labels = Sheets.Read(Sheets.Temp(new SpssDAL("EX1").DownloadLabeledExcel(_data, "l")));
            // Passing true asks for codes instead of labels. Code 7 still comes out empty in that
            // mode, just as it does in the label export.
            var values = Sheets.Read(Sheets.Temp(new SpssDAL("EX1").DownloadLabeledExcel(_data, "v", true)));

            Assert.Equal(new[] { "Female", "" }, Sheets.Column(labels, "Q1"));
            Assert.Equal(new[] { "Yes", "No" }, Sheets.Column(labels, "Q3_1"));
            Assert.Equal(new[] { "2", "" }, Sheets.Column(values, "Q1"));
            Assert.Equal(new[] { "1", "0" }, Sheets.Column(values, "Q3_1"));
            Assert.Equal(new[] { "4", "5" }, Sheets.Column(values, "Q2"));
        }

        [Fact]
        public void GetFilteredData_GivesEachVariablesValueAndLabel()
        {
            // The result holds one entry per variable per response. A value with no label has a
            // null Label, and Text carries the variable's label.
            var freq = (List<FreqData>)new SpssDAL("EX1").GetFilteredData(_data);

            var q1 = freq.Where(x => x.Name == "Q1").ToList();
            Assert.Equal(new[] { "2", "7" }, q1.Select(x => x.Value));
            Assert.Equal(new[] { "Female", null }, q1.Select(x => x.Label));
            Assert.Equal("Gender", q1[0].Text);
        }

        [Fact]
        public void Translations_AreExportedEditedAndImportedForTheSecondLanguage()
        {
            var dal = new TranslationDAL("EX1");
            var exported = Sheets.Read(Sheets.Temp(dal.ExportToExcel()));
            // The header has five key columns followed by one column per language. The Hindi
            // column is the one edited below.
            Assert.Equal(new[] { "Parent Type", "Parent Code", "Type", "Code", "Field", "English", "Hindi" }, exported[0]);
            var row = exported.First(x => x[1] == "Q1" && x[3] == "2");
            Assert.Equal("Female", row[5]);

            row[6] = "Mahila";
            // The edited rows, header included, are written back into a sheet for import.
            var edited = Sheets.Write("Translations", exported.Select(x => x.Cast<object>().ToArray()).ToArray());
            dal.Import(new FileToUpload { Src = Sheets.Base64(edited) });

            // Only the one edited Hindi cell is stored as a translation, which Single confirms.
            var stored = dal.GetQueryable().Single();
            Assert.Equal(new[] { "Question", "Q1", "Choice", "2", "Text", "Hindi", "Mahila" }, new[] { stored.ParentType, stored.ParentCode, stored.Type, stored.Code, stored.Field, stored.Language, stored.Text });
            Assert.Equal("Mahila", Sheets.Read(Sheets.Temp(dal.ExportToExcel())).First(x => x[1] == "Q1" && x[3] == "2")[6]);

            // Saving with an existing Id replaces that translation's text instead of adding a
            // second record.
            dal.Save(new Translation { Id = stored.Id, ParentType = "Question", ParentCode = "Q1", Type = "Choice", Code = "2", Field = "Text", Language = "Hindi", Text = "Stree" });
            Assert.Equal("Stree", dal.GetQueryable().Single().Text);
            // Saving a list replaces the stored translations with the list, and saving an empty
            // list leaves them as they are.
            dal.Save(new List<Translation> { new Translation { Id = "t1", Text = "a" }, new Translation { Id = "t2", Text = "b" } });
            Assert.Equal(new[] { "t1", "t2" }, dal.GetQueryable().ToList().Select(x => x.Id));
            dal.Save(new List<Translation>());
            Assert.Equal(new[] { "t1", "t2" }, dal.GetQueryable().ToList().Select(x => x.Id));
        }

        [Fact]
        public void InterviewFiles_AreListedRenamedAndFilteredByRespId()
        {
            var dal = new InterviewFileDAL("EX1");
            var dir = FileUtil.GetInterviewFilesDir("EX1");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "uid-1_IMG_1.jpg"), "a");
            File.WriteAllText(Path.Combine(dir, "uid-2_IMG_1.jpg"), "b");
            new DataDAL("EX1").Collection.UpdateMany(new BsonDocument(), Builders<BsonDocument>.Update.Set("sys_synced_server", new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc)));

            var properties = dal.GetFileData("EX1");
            Assert.Equal(new[] { "1:uid-1", "2:uid-2" }, properties.Select(x => x.SysRespId + ":" + x.SysUid));
            // The filter is a MongoDB query in JSON form over response fields, so only response
            // 2's file is listed.
            Assert.Single(dal.GetFileData("EX1", "{ sys_resp_id: 2 }"));

            // After renaming, uid-2's file is found in RenamedFiles under its original name.
            dal.RenameMediaFiles(properties);
            Assert.True(File.Exists(Path.Combine(dir, "RenamedFiles", "uid-2_IMG_1.jpg")));

            File.WriteAllText(Path.Combine(dir, "RenamedFiles", "2_IMG_1.jpg"), "b");
            File.WriteAllText(Path.Combine(dir, "RenamedFiles", "1_IMG_1.jpg"), "a");
            File.WriteAllText(Path.Combine(dir, "RenamedFiles", "notes.txt"), "n");
            // Only 2_IMG_1.jpg passes; response 1's file and the notes file are both left out.
            var files = dal.GetMediaFiles(properties, "respIdFrom:2");
            var file = Assert.Single(files);
            // The file name yields response id 2 and question code IMG, and the uid comes from the
            // matching response.
            Assert.Equal(new object[] { "2_IMG_1.jpg", 2, "uid-2", "IMG", "Image" }, new object[] { file.Name, file.RespId, file.UId, file.QuestCode, file.Type });

            dal.Save(file);
            Assert.Equal("uid-2", dal.GetQueryable().First(x => x.Name == "2_IMG_1.jpg").UId);
        }
    }
}
