/*
 * Checks the report helper's counts, sums, averages, frequencies, percentages and cross tabs
 * against five hand-counted responses in RP1. Most results are dictionaries of DataPoint keyed by
 * a label code or a variable name, with "" for no answer. The Table variants turn the same figures
 * into stubs and banners named from the labels. A separate survey, RP2, shows how a stored null
 * and a missing field are counted differently.
 */
using System.Collections.Generic;
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using PollStudioHelpers.Helpers;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Five responses with known answers (gender Q1, rating Q2, brands Q3, remarks Q4; every
    /// G1_r1 answer is 1 and every G1_r2 answer is 2):
    /// 1: Male, 4, Alpha+Beta, "good"; 2: Female, 5, Beta, "good"; 3: Male, 5, Alpha+Gamma, "bad";
    /// 4: Female, no rating, none, no remarks; 5: no gender, no rating, Alpha, "ok".
    /// A blank answer is stored as null, and so is in the "those responding" base.
    /// </summary>
    public class ReportTests
    {
        private readonly DataHelper _helper = new DataHelper("RP1");
        private readonly VariableLabelDAL _variables;

        public ReportTests()
        {
            TestDb.MakeSurvey("RP1");
            _variables = new VariableLabelDAL("RP1");
            // Seeding is skipped when response 1 already exists, so the five responses are written
            // only once per database.
            if (new DataDAL("RP1").GetDetails(1) != null)
                return;
            var dal = new ResponseDAL("RP1");
            dal.Save(TestDb.Response("r1", 1, "1", "4", new[] { 1, 2 }, "good"));
            dal.Save(TestDb.Response("r2", 1, "2", "5", new[] { 2 }, "good"));
            dal.Save(TestDb.Response("r3", 1, "1", "5", new[] { 1, 3 }, "bad"));
            dal.Save(TestDb.Response("r4", 1, "2", null, new int[0]));
            dal.Save(TestDb.Response("r5", 1, null, null, new[] { 1 }, "ok"));
        }

        private VariableLabel V(string name)
        {
            return _variables.GetDetails(name);
        }

        /// <summary>
        /// Renders a result as "key=value", adding "/perc%" and "/bbase" only when they are
        /// nonzero. A point with value 2, percent 40 and base 5 under key "1" prints "1=2/40%/b5",
        /// and a zero percent is left out.
        /// </summary>
        private static string Figures(Dictionary<string, DataPoint> dict)
        {
            return string.Join(" ", dict.Select(x => x.Key + "=" + x.Value.Value + (x.Value.Perc != 0 ? "/" + x.Value.Perc + "%" : "") + (x.Value.Base != 0 ? "/b" + x.Value.Base : "")));
        }

        [Fact]
        public void Counts_SumsAndAverages_MatchTheHandCount()
        {
            Assert.Equal(5, _helper.CountAll());
            Assert.Equal(2, _helper.CountAll(new BsonDocument("Q1", 1)));
            // Q1 counts 5 even though response 5 left it blank, because the stored null still
            // counts.
            Assert.Equal(5, _helper.CountNotNull(V("Q1")));
            Assert.Equal("Q1=5 Q2=5 Q4=5", Figures(_helper.CountNotNull(new[] { V("Q1"), V("Q2"), V("Q4") })));
            Assert.Equal("Q2=5", Figures(_helper.CountNotNull(new List<VariableLabel> { V("Q2") })));
            // Q2 sums to 4+5+5 = 14, and its average uses all five responses as the base: 14/5 =
            // 2.8. Every G1_r2 answer is 2, so it sums to 10 and averages 2.
            Assert.Equal(14, _helper.Sum(V("Q2")));
            Assert.Equal("Q2=14 G1_r2=10", Figures(_helper.Sum(new[] { V("Q2"), V("G1_r2") })));
            Assert.Equal(2.8, _helper.Avg(V("Q2")));
            Assert.Equal("Q2=2.8/b5 G1_r2=2/b5", Figures(_helper.Avg(new[] { V("Q2"), V("G1_r2") })));
        }

        [Fact]
        public void AcrossAVariable_CountsSumsAndAveragesFollowItsLabels()
        {
            // The keys follow Q1's labels 1, 2 and 3 (3 has no responses, so it shows 0), plus ""
            // for the response with no gender. Female counts 2 because response 4's null rating
            // still counts.
            Assert.Equal("1=2 2=2 3=0 =1", Figures(_helper.CountAcross(V("Q2"), V("Q1"))));
            // Males sum to 4+5 = 9 and females to 5, and the sum has no "" key.
            Assert.Equal("1=9 2=5 3=0", Figures(_helper.SumAcross(V("Q2"), V("Q1"))));
            // Each group's own count is its base: male 9/2 = 4.5, female 5/2 = 2.5. The empty
            // group 3 shows a plain 0.
            Assert.Equal("1=4.5/b2 2=2.5/b2 3=0", Figures(_helper.AvgAcross(V("Q2"), V("Q1"))));

            var multi = _helper.AvgAcrossMultiVar(new[] { V("Q2"), V("G1_r2") }, V("Q1"));
            Assert.Equal("Q2=4.5/b2 G1_r2=2/b2", Figures(multi["1"]));
            var table = _helper.AvgAcrossMultiVarTable(new[] { V("Q2"), V("G1_r2") }, V("Q1"));
            // Banners follow Q1's labels, including Other with no responses, and stubs take the
            // variables' labels.
            Assert.Equal(new[] { "Male", "Female", "Other" }, table.Banners.Select(x => x.Name));
            Assert.Equal(new double[] { 4.5, 2 }, table.Banners[0].Values.Select(x => x.Value));
            Assert.Equal(new double[] { 2.5, 2 }, table.Banners[1].Values.Select(x => x.Value));
            Assert.Equal(new[] { "Rating", "Price" }, table.Stubs.Select(x => x.Name));
        }

        [Fact]
        public void Frequencies_CountLabelsWithZeroAndANoAnswerRow()
        {
            Assert.Equal("1=2 2=2 3=0 =1", Figures(_helper.FreqSingleResp(V("Q1"))));
            Assert.Equal("No Answer", _helper.FreqSingleResp(V("Q1"))[""].Label);
            // Open-end rows are sorted by text, and response 4's blank remark appears as the row
            // labelled "Answer".
            Assert.Equal(new[] { "Answer:1", "bad:1", "good:2", "ok:1" }, _helper.FreqOpenEndResp(V("Q4")).Values.Select(x => x.Label + ":" + x.Value));
            // This counts code 1 in each option: Alpha was chosen in responses 1, 3 and 5, giving
            // 3; Beta in 1 and 2, giving 2; Gamma in 3, giving 1. Counting values 0 and 1 includes
            // every response, giving 5 each.
            Assert.Equal("Q3_1=3 Q3_2=2 Q3_3=1", Figures(_helper.FreqMultiResp(new List<VariableLabel> { V("Q3_1"), V("Q3_2"), V("Q3_3") })));
            Assert.Equal("Q3_1=5 Q3_2=5 Q3_3=5", Figures(_helper.FreqMultiResp(new List<VariableLabel> { V("Q3_1"), V("Q3_2"), V("Q3_3") }, values: new[] { 0, 1 })));

            var table = _helper.FreqSingleRespTable(V("Q1"));
            Assert.Equal(new[] { "Male", "Female", "Other", "No Answer" }, table.Stubs.Select(x => x.Name));
            Assert.Equal(new[] { "Answer", "bad", "good", "ok" }, _helper.FreqOpenEndRespTable(V("Q4")).Stubs.Select(x => x.Name));
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, _helper.FreqMultiRespTable(new List<VariableLabel> { V("Q3_1"), V("Q3_2"), V("Q3_3") }).Stubs.Select(x => x.Name));
        }

        [Fact]
        public void Percentages_AreOfTheRespondingBaseOrOfAllRecords()
        {
            // Percentages are of the base of 5: 2/5 = 40%, 1/5 = 20%, and a zero count shows no
            // percent.
            Assert.Equal("1=2/40%/b5 2=2/40%/b5 3=0/b5 =1/20%/b5", Figures(_helper.PercSingleResp(V("Q1"))));
            var brands = new List<VariableLabel> { V("Q3_1"), V("Q3_2"), V("Q3_3") };
            Assert.Equal("Q3_1=3/60%/b5 Q3_2=2/40%/b5 Q3_3=1/20%/b5", Figures(_helper.PercMultiResp(brands)));
            // GetPercent rounds to two decimals (1/3 gives 33.33) and returns 0 for a zero base.
            Assert.Equal(33.33, _helper.GetPercent(1, 3));
            Assert.Equal(0, _helper.GetPercent(1, 0));

            var table = _helper.PercSingleRespTable(V("Q1"));
            // Unlike the frequency table, the percentage table leaves out the Other stub, which
            // has no responses.
            Assert.Equal(new[] { "Male", "Female", "No Answer" }, table.Stubs.Select(x => x.Name));
            Assert.Equal(new double[] { 40, 40, 20 }, table.Banners[0].Values.Select(x => x.Perc));
            var multiTable = _helper.PercMultiRespTable(brands);
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, multiTable.Stubs.Select(x => x.Name));
            Assert.Equal(new double[] { 60, 40, 20 }, multiTable.Banners[0].Values.Select(x => x.Perc));
        }

        [Fact]
        public void ThoseResponding_CountsAStoredNullButNotAMissingField()
        {
            TestDb.MakeSurvey("RP2");
            var dal = new ResponseDAL("RP2");
            dal.Save(TestDb.Response("n1", 1, "1", "4", new[] { 1 }));
            dal.Save(TestDb.Response("n2", 1, "2", null, new int[0]));
            // This response has its Q2 and Q3 fields removed entirely, as if those questions were
            // never asked, unlike n2, which stores a null.
            var unasked = TestDb.Response("n3", 1, "2", "5", new[] { 1 });
            unasked.Remove("Q2");
            unasked.Remove("Q3");
            dal.Save(unasked);
            var helper = new DataHelper("RP2");
            var brands = new List<VariableLabel> { V("Q3_1"), V("Q3_2"), V("Q3_3") };

            // n1's value and n2's null both count, while n3, which lacks the field, does not.
            Assert.Equal(2, helper.CountNotNull(V("Q2")));
            Assert.Equal("1=1 2=1 3=0", Figures(helper.CountAcross(V("Q2"), V("Q1"))));
            // With thoseResponding off, n3 counts too, so Female rises to 2.
            Assert.Equal("1=1 2=2 3=0", Figures(helper.CountAcross(V("Q2"), V("Q1"), thoseResponding: false)));
            // The responding base is 2 (n1 and n2), so 1/2 = 50%; over all records the base is 3,
            // so 1/3 = 33.33%.
            Assert.Equal("Q3_1=1/50%/b2 Q3_2=0/b2 Q3_3=0/b2", Figures(helper.PercMultiResp(brands)));
            Assert.Equal("Q3_1=1/33.33%/b3 Q3_2=0/b3 Q3_3=0/b3", Figures(helper.PercMultiResp(brands, thoseResponding: false)));
            // Of the two responses with Q1 = 2, n2 has Q3_1 = 0 and n3 lacks the field and lands
            // under "", so each makes up 50% of base 2.
            Assert.Equal("1=0/b2 0=1/50%/b2 =1/50%/b2", Figures(helper.CrossTab(V("Q3_1"), V("sys_user_id"), new BsonDocument("Q1", 2))["int1"]));
        }

        [Fact]
        public void CrossTabs_FollowTheCrossVariablesLabelsEachWithItsBase()
        {
            // The keys follow Q3_1's labels in order, Yes (1) then No (0), and each column has its
            // own base. Q3_1 = 1 in responses 1, 3 and 5, giving base 3, of which two are male
            // (66.67%). Q3_1 = 0 in responses 2 and 4, both female (100%).
            var cross = _helper.CrossTab(V("Q1"), V("Q3_1"));
            Assert.Equal(new[] { "1", "0" }, cross.Keys);
            Assert.Equal("1=2/66.67%/b3 2=0/b3 3=0/b3", Figures(cross["1"]));
            Assert.Equal("1=0/b2 2=2/100%/b2 3=0/b2", Figures(cross["0"]));

            var perc = _helper.PercCrossTab(V("Q1"), V("Q3_1"));
            Assert.Equal("1=2/66.67%/b3 2=0/b3 3=0/b3", Figures(perc["1"]));
            var table = _helper.PercCrossTabTable(V("Q1"), V("Q3_1"));
            Assert.Equal(new[] { "Yes", "No" }, table.Banners.Select(x => x.Name));
            Assert.Equal(new int?[] { 3, 2 }, table.Banners.Select(x => x.Base));
            Assert.Equal(new[] { "Male", "Female", "Other" }, table.Stubs.Select(x => x.Name));
            // Crossing by Q1 yields only the Male and Female banners, each with base 2; the
            // response with no gender is in neither.
            Assert.Equal(new int?[] { 2, 2 }, _helper.PercCrossTabTable(V("sys_language"), V("Q1")).Banners.Select(x => x.Base));
        }

        [Fact]
        public void PercCrossTabMultiRespTable_SumsTheChosenCodesPerColumn()
        {
            // Banners follow the Q1 codes and sum the chosen brands within each. Males (responses
            // 1 and 3) give Alpha 2, Beta 1, Gamma 1; females (2 and 4) give Beta 1; code 3 gives
            // nothing.
            var table = _helper.PercCrossTabMultiRespTable(new[] { V("Q3_1"), V("Q3_2"), V("Q3_3") }, V("Q1"));

            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, table.Stubs.Select(x => x.Name));
            Assert.Equal(new[] { "1", "2", "3" }, table.Banners.Select(x => x.Id));
            Assert.Equal(new double[] { 2, 1, 1 }, table.Banners[0].Values.Select(x => x.Value));
            Assert.Equal(new double[] { 0, 1, 0 }, table.Banners[1].Values.Select(x => x.Value));
            Assert.Equal(new double[] { 0, 0, 0 }, table.Banners[2].Values.Select(x => x.Value));
            Assert.Equal("Yes", table.Banners[0].Name);
        }

        [Fact]
        public void CrossTabTable_BuildsOneBannerPerLabelOfEachBannerVariable()
        {
            var banners = new List<VariableLabel> { V("Q3_1"), V("G1_r1") };

            // Four banners result: Yes and No from Q3_1, and Good and Bad from G1_r1. Every G1_r1
            // answer is 1, so Good has base 5 and Bad 0. Values[0] is the male count in each
            // banner.
            var wise = _helper.CrossTabBannerWise(V("Q1"), banners);
            var table = _helper.CrossTabTable(V("Q1"), null, null, banners);

            Assert.Equal(4, wise.Count);
            Assert.Equal(new[] { "Yes", "No", "Good", "Bad" }, table.Banners.Select(x => x.Name));
            Assert.Equal(new int?[] { 3, 2, 5, 0 }, table.Banners.Select(x => x.Base));
            Assert.Equal(new double[] { 2, 0, 2, 0 }, table.Banners.Select(x => x.Values[0].Value));
            Assert.Equal("Q1", table.stubVar);
            // Excluding value "0" removes the No banner. Crossing sys_language drops Bad, whose
            // base is 0.
            Assert.Equal(new[] { "Yes", "Good", "Bad" }, _helper.CrossTabTable(V("Q1"), null, null, banners, excludedCrossVarValues: new[] { "0" }).Banners.Select(x => x.Name));
            Assert.Equal(new[] { "Yes", "No", "Good" }, _helper.CrossTabTable(V("sys_language"), null, null, banners).Banners.Select(x => x.Name));
        }

        [Fact]
        public void FreqSingleResponse2_SplitsTheGivenGroupsByLabel()
        {
            var groups = new List<BsonDocument>
            {
                new BsonDocument { { "_id", new BsonDocument { { "a", 1 }, { "b", 1 } } }, { "count", 2 } },
                new BsonDocument { { "_id", new BsonDocument { { "a", 1 }, { "b", 2 } } }, { "count", 1 } },
                new BsonDocument { { "_id", new BsonDocument { { "a", 2 }, { "b", 2 } } }, { "count", 4 } }
            };

            // result["0"] holds the a = 1 groups, b = 1 with count 2 and b = 2 with count 1, so
            // base 3 gives 66.67% and 33.33%. result["1"] holds a = 2, with count 4 all under code
            // 2.
            var result = _helper.FreqSingleResponse2(V("Q1"), null, null, groups);

            Assert.Equal(3, result.Count);
            Assert.Equal("1=2/66.67%/b3 2=1/33.33%/b3 3=0/b3", Figures(result["0"]));
            Assert.Equal("1=0/b4 2=4/100%/b4 3=0/b4", Figures(result["1"]));
            // QuestText carries the label of the code, so code 1 shows as Male.
            Assert.Equal("Male", result["0"]["1"].QuestText);
        }
    }
}
