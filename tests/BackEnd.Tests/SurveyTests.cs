/*
 * Tests SurveyDAL, VariableLabelDAL and QuestionDAL on surveys made by TestDb.MakeSurvey. It
 * covers listing and reading surveys for an AuthUser, refusing users by client or survey id, and
 * listing assets. It also checks the variables and questions stored for a questionnaire. The
 * constructor runs before each test and makes SV1 and SV2 under one client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Xunit;

namespace BackEnd.Tests
{
    public class SurveyTests
    {
        public SurveyTests()
        {
            TestDb.MakeSurvey("SV1", "acme");
            TestDb.MakeSurvey("SV2", "acme");
        }

        [Fact]
        public void Surveys_AreListedForAUserAndReadWithTheirQuestionnaire()
        {
            // A user of the client limited to SV2.
            var user = new AuthUser { ClientId = "acme", SurveyIds = new[] { "SV2" } };
            new SurveyDAL().Save(new Survey { Code = "SV2", ClientId = "acme", Session = "Wave 2" });

            // GetList honours SurveyIds: only SV2 is listed although SV1 has the same client.
            Assert.Equal(new[] { "SV2" }, new SurveyDAL().GetList(user).Select(x => x.Code));
            // Codes match without regard to case: sv2 finds SV2.
            var survey = new SurveyDAL().GetDetails("sv2", user);
            Assert.Equal("SV2", survey.Code);
            // The Session saved on the survey shows up in the questionnaire's Config.
            Assert.Equal("Wave 2", survey.Questionnaire.Config.Session);
            Assert.Equal(new[] { "Q1", "Q2", "Q3", "Q4", "G1", "IMG" }, survey.Questionnaire.Questions.Select(x => x.Code));
            // Read without a user, an unknown code gives null.
            Assert.Null(new SurveyDAL().GetDetails("missing"));
        }

        [Fact]
        public void GetDetails_RefusesAnotherClientsUserAndOneWithoutTheSurvey()
        {
            var otherClient = new AuthUser { ClientId = "globex" };
            var withoutSurvey = new AuthUser { ClientId = "acme", SurveyIds = new[] { "SV2" } };
            // An empty SurveyIds array admits every survey of the client.
            var allOfClient = new AuthUser { ClientId = "acme", SurveyIds = new string[0] };

            // Another client, or a survey missing from SurveyIds, throws CustomException.
            Assert.Throws<CustomException>(() => new SurveyDAL().GetDetails("SV1", otherClient));
            Assert.Throws<CustomException>(() => new SurveyDAL().GetDetails("SV1", withoutSurvey));
            // SurveyIds entries also match without regard to case.
            Assert.NotNull(new SurveyDAL().GetDetails("SV1", new AuthUser { ClientId = "acme", SurveyIds = new[] { "sv1" } }));
            Assert.Contains("SV1", new SurveyDAL().GetList(allOfClient).Select(x => x.Code));
            Assert.NotNull(new SurveyDAL().GetDetails("SV1", allOfClient));
        }

        [Fact]
        public void GetFilesInfo_ListsTheSurveysAssetsByExtension()
        {
            File.WriteAllText(Path.Combine(FileUtil.GetProjectAssetsDir("SV1"), "logo.png"), "png");

            // Sorted ordinally because the listing order isn't fixed; the questionnaire file
            // SV1.json is listed too.
            Assert.Equal(new[] { "SV1.json", "logo.png" }, new SurveyDAL().GetFilesInfo("SV1").Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal));
            // The extension filter is given without a dot.
            Assert.Equal(new[] { "logo.png" }, new SurveyDAL().GetFilesInfo("SV1", extension: "png").Select(x => x.Name));
            // A second argument climbing out with "../.." yields nothing.
            Assert.Empty(new SurveyDAL().GetFilesInfo("SV1", "../.."));
        }

        [Fact]
        public void UpdateSchema_SavesVariablesAndQuestions()
        {
            var variables = new VariableLabelDAL("SV1");
            var names = variables.GetList().Select(x => x.Name).ToList();

            // One variable per stored field, in question order: Q1_other for Q1's other answer,
            // one per Q3 choice and one per G1 row. The sys_ variables are filtered out here.
            Assert.Equal(new[] { "Q1", "Q1_other", "Q2", "Q3_1", "Q3_2", "Q3_3", "Q4", "G1_r1", "G1_r2", "IMG" }, names.Where(x => !x.StartsWith("sys_")));
            Assert.Contains("sys_resp_id", names);
            Assert.Equal("Numeric", variables.GetDetails("Q2").Type);
            // Q1's value labels are its choice texts.
            Assert.Equal(new[] { "Male", "Female", "Other" }, variables.GetDictionary()["Q1"].ValueLabels.Select(x => x.Label));
            Assert.Equal(4, variables.GetDetails("sys_survey_status").ValueLabels.Count);
            var questions = new QuestionDAL("SV1");
            Assert.Equal(new[] { "Q1", "Q2", "Q3", "Q4", "G1", "IMG" }, questions.GetList().Select(x => x.Code));
            Assert.Equal("Row", questions.GetDetails("G1").Direction);
            // Order is 1-based: G1, fifth in the list, has 5.
            Assert.Equal(5, questions.GetDictionary()["G1"].Order);
        }

        [Fact]
        public void UpdateSchema_RejectsDuplicateQuestionsAndSysCodes()
        {
            var dal = new VariableLabelDAL("SV1");
            var duplicate = new Questionnaire { Questions = new List<Question> { new Question { Code = "A", Type = "OpenEnd" }, new Question { Code = "A", Type = "OpenEnd" } } };
            var sys = new Questionnaire { Questions = new List<Question> { new Question { Code = "sys_x", Type = "OpenEnd" } } };

            // The duplicated code is named in the message.
            Assert.Equal("Duplicate Questions A", Assert.Throws<CustomException>(() => dal.UpdateSchema(duplicate)).Message);
            // Only the start of the message is checked.
            Assert.StartsWith("Codes can't be started with sys_", Assert.Throws<CustomException>(() => dal.UpdateSchema(sys)).Message);
        }

        [Fact]
        public void VersionedSysVars_AndSavedVariablesAndQuestions_AreStored()
        {
            var dal = new VariableLabelDAL("SV2");
            // After AddVersionedSysVars(3), sys_disp_2 exists with the label Disposition Code.
            dal.AddVersionedSysVars(3);
            dal.Save(new VariableLabel { Name = "Extra", Label = "Extra variable", Type = "Text" });
            new QuestionDAL("SV2").Save(new Quest { Code = "Z9", Text = "Added", Type = "OpenEnd", Order = 99 });

            Assert.Equal("Disposition Code", dal.GetDetails("sys_disp_2").Label);
            Assert.Equal("Extra variable", dal.GetDetails("Extra").Label);
            Assert.Equal("Added", new QuestionDAL("SV2").GetDetails("Z9").Text);
        }
    }
}
