using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Driver;
using Newtonsoft.Json;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BackEnd.Tests.OtpTestsLast", "BackEnd.Tests")]

namespace BackEnd.Tests
{
    /// <summary>
    /// Seeds the MongoDB stand-in once per run, before anything reads the settings that
    /// AppSettingDAL and NameValueDAL cache for the process, and makes surveys from the test
    /// questionnaire.
    /// </summary>
    public static class TestDb
    {
        public static readonly string BaseDir = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
        public const string SmsPort = "5080";

        static TestDb()
        {
            Directory.CreateDirectory(Path.Combine(BaseDir, DirConst.TEMP));
            var settings = new Dictionary<string, string>
            {
                { "BASE_DIR", BaseDir },
                { "TIME_ZONE", "Asia/Kolkata" },
                { "SMS_API", "http://127.0.0.1:" + SmsPort + "/sms?mobile=#MOBILE_NOS#;message=#MESSAGE#" },
                { "MAX_ROWS", "500" },
                { "UPLOAD_ON", "true" },
                { "RATE", "2.5" },
                { "RATE_TEXT", "high" }
            };
            foreach (var setting in settings)
                AppSettingDAL.Save(new AppSetting { Name = setting.Key, Value = setting.Value });
            new CrudDAL<NameValue>("NameValue").Insert(new List<NameValue>
            {
                new NameValue("Status", "Complete", "1"),
                new NameValue("Status", "Terminated", "3"),
                new NameValue("Color", "Red", "#f00")
            });
        }

        public static void Init()
        {
        }

        /// <summary>
        /// A survey of that code, with the test questionnaire as its file and its schema built.
        /// </summary>
        public static Questionnaire MakeSurvey(string code, string clientId = "client1")
        {
            Init();
            var dir = FileUtil.GetProjectDir(code);
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Survey.json"), Path.Combine(dir, code + ".json"), true);
            new SurveyDAL().Save(new Survey { Code = code, ClientId = clientId, Title = "Test survey " + code });
            var questionnaire = new SurveyDAL().GetQuestionnaire(code);
            new VariableLabelDAL(code).UpdateSchema(questionnaire);
            return questionnaire;
        }

        /// <summary>
        /// A filled-in question map as the app sends it: the sys_ answers that ResponseDAL.Save
        /// reads, then the answers given.
        /// </summary>
        public static Dictionary<string, Question> Response(string uid, int status, string gender, string rating, int[] brands, string remarks = null, int respId = 0)
        {
            var questionnaire = JsonConvert.DeserializeObject<Questionnaire>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Survey.json")));
            var map = questionnaire.GetQuestionMap();
            map["Q1"].Answer = gender;
            map["Q2"].Answer = rating;
            map["Q3"].Choices.ForEach(x => x.Selected = brands.Contains(int.Parse(x.Code)));
            map["Q4"].Answer = remarks;
            map["G1"].Rows[0].Answer = "1";
            map["G1"].Rows[1].Answer = "2";
            var sys = new Dictionary<string, string>
            {
                { "sys_uid", uid }, { "sys_survey_status", status.ToString() }, { "sys_user_id", "int1" },
                { "sys_start_device", "2024-01-31T10:00:00Z" }, { "sys_end_device", "2024-01-31T10:12:30Z" },
                { "sys_start_date", null }, { "sys_start_time", null }, { "sys_end_date", null }, { "sys_end_time", null },
                { "sys_elapsed_time", null }, { "sys_last_quest", "IMG" }, { "sys_language", "English" }
            };
            if (respId > 0)
                sys["sys_resp_id"] = respId.ToString();
            foreach (var s in sys)
                map[s.Key] = new Question { Code = s.Key, Type = "OpenEnd", Answer = s.Value };
            return map;
        }
    }

    /// <summary>
    /// Under Mono, the first HttpUtility.UrlEncode (OtpUtil) hands configuration over to
    /// System.Web, which in the test runner's AppDomain no longer reads the test assembly's
    /// config; SqlData reads its connection string on every call, so the OTP tests run last.
    /// </summary>
    public class OtpTestsLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(x => x.DisplayName.EndsWith(".OtpTests") ? 1 : 0);
        }
    }
}
