/*
 * Sets up a working folder under the system temp path, saves it as the BASE_DIR setting, writes a
 * two-question questionnaire as JSON into the DEMO project folder, and registers the survey and
 * its variables. It then saves two responses through SaveResponse, prints a frequency table of Q1,
 * and exports every stored response to .xlsx and .sav files. Each step uses the survey code DEMO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Newtonsoft.Json;
using PollStudioHelpers.Helpers;

namespace Example
{
    /// <summary>
    /// A short run of the library on data it makes: a survey with two questions, two responses,
    /// a frequency table, and the responses exported to .xlsx and .sav.
    /// </summary>
    public static class Program
    {
        private const string SurveyCode = "DEMO";

        public static void Main()
        {
            var baseDir = Path.Combine(Path.GetTempPath(), "backend-example");
            Directory.CreateDirectory(Path.Combine(baseDir, DirConst.TEMP));
            // FileUtil.BaseDir reads this setting through AppSettingDAL, so it must be saved
            // before any FileUtil path below is built.
            AppSettingDAL.Save(new AppSetting { Name = "BASE_DIR", Value = baseDir });

            var questionnaire = new Questionnaire
            {
                Config = new SurveyConfig(),
                Questions = new List<Question>
                {
                    new Question { Code = "Q1", Type = QuestionTypeConst.SINGLESELECT, Text = "Gender", Choices = new List<ChoiceRowCol> { new ChoiceRowCol { Code = "1", Text = "Male" }, new ChoiceRowCol { Code = "2", Text = "Female" } } },
                    new Question { Code = "Q2", Type = QuestionTypeConst.OPENEND, Mode = QuestionModeConst.NUMERIC, Text = "Age" }
                }
            };
            Directory.CreateDirectory(FileUtil.GetProjectDir(SurveyCode));
            File.WriteAllText(Path.Combine(FileUtil.GetProjectDir(SurveyCode), SurveyCode + ".json"), JsonConvert.SerializeObject(questionnaire));
            new SurveyDAL().Save(new Survey { Code = SurveyCode, Title = "Example survey" });
            new VariableLabelDAL(SurveyCode).UpdateSchema(new SurveyDAL().GetQuestionnaire(SurveyCode));
            // Names starting with "sys_" are left out of the printout, such as the system fields
            // that SaveResponse adds.
            Console.WriteLine("Variables: " + string.Join(", ", new VariableLabelDAL(SurveyCode).GetList().Where(x => !x.Name.StartsWith("sys_")).Select(x => x.Name)));

            SaveResponse("uid-1", "1", "34");
            SaveResponse("uid-2", "2", "29");

            var table = new DataHelper(SurveyCode).PercSingleRespTable(new VariableLabelDAL(SurveyCode).GetDetails("Q1"));
            Console.WriteLine(table.Banners[0].Name + ":");
            // Stub i and value i of the first banner are read together, giving one line per Q1
            // choice with its count and percentage.
            for (int i = 0; i < table.Stubs.Count; i++)
                Console.WriteLine("  " + table.Stubs[i].Name + ": " + table.Banners[0].Values[i].Value + " (" + table.Banners[0].Values[i].Perc + "%)");

            var data = new DataDAL(SurveyCode).GetQueryable().ToList();
            // ExportToExcel and DownloadSpss return file names, which are joined with the Temp
            // folder only for printing.
            Console.WriteLine("Excel: " + Path.Combine(baseDir, DirConst.TEMP, new DataDAL(SurveyCode).ExportToExcel(data, "all")));
            Console.WriteLine("SPSS: " + Path.Combine(baseDir, DirConst.TEMP, new SpssDAL(SurveyCode).DownloadSpss(data, "all")));
        }

        private static void SaveResponse(string uid, string gender, string age)
        {
            var map = new SurveyDAL().GetQuestionnaire(SurveyCode).GetQuestionMap();
            // Q1 takes a choice code ("1" for Male, "2" for Female), and Q2 takes the age as text.
            map["Q1"].Answer = gender;
            map["Q2"].Answer = age;
            // Device times are UTC in the round-trip "o" format, with the start ten minutes before
            // the end; the date, time and elapsed fields are passed as null.
            var sys = new Dictionary<string, string>
            {
                { "sys_uid", uid }, { "sys_survey_status", "1" }, { "sys_user_id", "interviewer1" },
                { "sys_start_device", DateTime.UtcNow.AddMinutes(-10).ToString("o") }, { "sys_end_device", DateTime.UtcNow.ToString("o") },
                { "sys_start_date", null }, { "sys_start_time", null }, { "sys_end_date", null }, { "sys_end_time", null }, { "sys_elapsed_time", null }
            };
            // Each system field goes into the map as an open-ended question that carries its
            // value, so it is saved along with the answers.
            foreach (var s in sys)
                map[s.Key] = new Question { Code = s.Key, Type = QuestionTypeConst.OPENEND, Answer = s.Value };
            Console.WriteLine("Saved response " + new ResponseDAL(SurveyCode).Save(map)["sys_resp_id"]);
        }
    }
}
