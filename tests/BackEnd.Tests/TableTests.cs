/*
 * Tests the table helpers of Table and DataHelper. A Table holds stub rows and banner columns, and
 * each banner holds one DataPoint value per stub, in stub order. The tests cover merging tables,
 * adding a stub, summing named stubs and dropping all-zero stubs and banners. MakeTable and
 * MakeBanner build tables from names and plain numbers.
 */
using System.Collections.Generic;
using System.Linq;
using Aldabex.PollStudio.Models;
using PollStudioHelpers.Helpers;
using Xunit;

namespace BackEnd.Tests
{
    public class TableTests
    {
        private static Table MakeTable(string[] stubs, params Banner[] banners)
        {
            var table = new Table();
            table.Stubs.AddRange(stubs.Select(x => new Stub { Name = x }));
            table.Banners.AddRange(banners);
            return table;
        }

        private static Banner MakeBanner(string name, params double[] values)
        {
            var banner = new Banner { Name = name };
            banner.Values.AddRange(values.Select(x => new DataPoint { Value = x }));
            return banner;
        }

        [Fact]
        public void Merge_JoinsStubsAndBannersByNameAndPadsMissingCellsWithZero()
        {
            var table1 = MakeTable(new[] { "Yes", "No" }, MakeBanner("Male", 1, 2));
            // Names match trimmed and without regard to case: "yes " joins "Yes" and " male" joins
            // "Male".
            var table2 = MakeTable(new[] { "yes ", "Maybe" }, MakeBanner("Female", 3, 4), MakeBanner(" male", 9, 5));

            var merged = table1.Merge(table2);

            Assert.Equal(new[] { "Yes", "No", "Maybe" }, merged.Stubs.Select(x => x.Name));
            Assert.Equal(new[] { "Male", "Female" }, merged.Banners.Select(x => x.Name));
            // Where both tables have a cell, table1's value is kept: Male/Yes stays 1, not 9, and
            // Maybe gets 5.
            Assert.Equal(new double[] { 1, 2, 5 }, merged.Banners[0].Values.Select(x => x.Value));
            // Female has no No stub in table2, so that cell is padded with 0.
            Assert.Equal(new double[] { 3, 0, 4 }, merged.Banners[1].Values.Select(x => x.Value));
            // Merge leaves table1 unchanged and returns a new table.
            Assert.Equal(new[] { "Yes", "No" }, table1.Stubs.Select(x => x.Name));
            Assert.Equal(new double[] { 1, 2 }, Assert.Single(table1.Banners).Values.Select(x => x.Value));
        }

        [Fact]
        public void AddStubToTable_GivesANewBannerOneValuePerStub()
        {
            var helper = new DataHelper("QT");
            // One stub, Tea, and one banner per dictionary key, id "1".
            var table = helper.DictToTableKeyAsBanner(new Dictionary<string, DataPoint> { { "1", new DataPoint { Value = 5, Label = "Male" } } }, new Stub { Name = "Tea" });

            // Key 1 gets Coffee's 6. Key 2 is new, so it becomes a banner with 0 for Tea and 7 for
            // Coffee.
            helper.AddStubToTable(table, new Dictionary<string, DataPoint> { { "1", new DataPoint { Value = 6 } }, { "2", new DataPoint { Value = 7 } } }, new Stub { Name = "Coffee" });

            Assert.Equal(new[] { "1", "2" }, table.Banners.Select(x => x.Id));
            Assert.Equal(new double[] { 5, 6 }, table.Banners[0].Values.Select(x => x.Value));
            Assert.Equal(new double[] { 0, 7 }, table.Banners[1].Values.Select(x => x.Value));
        }

        [Fact]
        public void MergeStubsByName_SumsTheNamedStubsIntoTheFirst()
        {
            var table = MakeTable(new[] { "A", "B", "C" }, MakeBanner("Total", 1, 2, 4), MakeBanner("Male", 0, 1, 1));

            // Listed names match trimmed and case-insensitively. The summed stub sits where A was
            // and takes the listed names joined by "/ ". Total becomes 1+4=5 and Male 0+1=1.
            new DataHelper("QT").MergeStubsByName(table, new List<string> { "a", "C " });

            Assert.Equal(new[] { "a/ C", "B" }, table.Stubs.Select(x => x.Name));
            Assert.Equal(new double[] { 5, 2 }, table.Banners[0].Values.Select(x => x.Value));
            Assert.Equal(new double[] { 1, 1 }, table.Banners[1].Values.Select(x => x.Value));
        }

        [Fact]
        public void RemoveZeroValueStubsAndBanners_DropOnlyAllZeroRowsAndColumns()
        {
            var table = MakeTable(new[] { "A", "B", "C" }, MakeBanner("Total", 1, 0, 3), MakeBanner("None", 0, 0, 0));
            var helper = new DataHelper("QT");

            // Stub B is zero in every banner and goes; banner None is zero for every stub and
            // goes.
            helper.RemoveZeroValueStubs(table);
            helper.RemoveZeroValueBanners(table);

            Assert.Equal(new[] { "A", "C" }, table.Stubs.Select(x => x.Name));
            Assert.Equal(new[] { "Total" }, table.Banners.Select(x => x.Name));
            Assert.Equal(new double[] { 1, 3 }, table.Banners[0].Values.Select(x => x.Value));
        }
    }
}
