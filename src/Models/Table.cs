/*
 * Models cross-tab results: each Banner holds DataPoint values lined up by position with the
 * Table's Stubs. Merge builds a new table from two by matching stub and banner names, ignoring
 * case and outer spaces. Data, FreqData and DataPoints are plain shapes without behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldabex.PollStudio.Models
{
    public class Table : ICloneable
    {
        public bool stubActive { get; set; }
        public bool bannerActive { get; set; }
        public string QuestText { get; set; }
        public string Mode { get; set; }
        public string Type { get; set; }
        public string stubVar { get; set; }
        public string bannerVar { get; set; }
        public List<Stub> Stubs;
        public List<Banner> Banners;
        /// <summary>
        /// Lists start empty, not null, so Merge can iterate them at once.
        /// </summary>
        public Table()
        {
            Stubs = new List<Stub>();
            Banners = new List<Banner>();
            stubActive = false;
            bannerActive = false;
            QuestText = null;
            Mode = null;
            Type = null;
            stubVar = null;
            bannerVar = null;
        }

        /// <summary>
        /// Shallow copy: the clone shares the Stubs and Banners lists and their items, which is why
        /// Merge replaces both before changing anything.
        /// </summary>
        public virtual object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Gathers both tables' cells into a map keyed by banner and stub name; this table fills it
        /// first, so its value wins a clash. Each banner needs at least as many Values as its table
        /// has Stubs. The result keeps this table's order, appends table2's new names and pads
        /// missing cells with zero; DataPoint objects are shared with the inputs.
        /// </summary>
        public Table Merge(Table table2)
        {
            Dictionary<string, DataPoint> dict = new Dictionary<string, DataPoint>();
            Table[] tables = new Table[] { this, table2 };
            foreach(Table tbl in tables)
            {
                foreach (Banner banner in tbl.Banners)
                {
                    int stubIndex = 0;
                    foreach (Stub stub in tbl.Stubs)
                    {
                        // Example: this has stubs Yes, No and Male [10, 20]; table2 has No, Maybe
                        // with Male [5, 7] and Female [1, 2]. Male/No keeps 20, and the result is
                        // Yes, No, Maybe with Male [10, 20, 7] and Female [0, 1, 2].
                        var key = "B$" + banner.Name.ToLower().Trim() + "_S$" + stub.Name.ToLower().Trim();
                        if (!dict.ContainsKey(key))
                        {
                            dict[key] = banner.Values[stubIndex];
                        }
                        stubIndex++;
                    }
                }
            }
            Table tab = (Table)this.Clone();
            // The clone gets its own lists and banners, so the merge leaves this table as it was.
            tab.Stubs = new List<Stub>(Stubs);
            tab.Banners = Banners.Select(x => new Banner { Id = x.Id, Name = x.Name, Color = x.Color, Base = x.Base, Index = x.Index, Values = new List<DataPoint>(x.Values) }).ToList();
            foreach (Stub stub in table2.Stubs)
            {
                // Names match as the cell keys do, ignoring case and outer spaces.
                var existing = tab.Stubs.Find(x => x.Name.ToLower().Trim() == stub.Name.ToLower().Trim());
                if (existing == null)
                {
                    tab.Stubs.Add(new Stub() { Id = stub.Id, Name = stub.Name, Color = stub.Color });
                }                    
            }

            foreach (Banner banner in table2.Banners)
            {
                var existing = tab.Banners.Find(x => x.Name.ToLower().Trim() == banner.Name.ToLower().Trim());
                if (existing == null)
                {
                    // New banners carry only Id, Name and Color; Values start empty and are filled
                    // by the loop below.
                    tab.Banners.Add(new Banner() { Id = banner.Id, Name = banner.Name, Color = banner.Color });
                }                    
            }
            foreach (Banner banner in tab.Banners)
            {
                int stubIndex = 0;
                foreach (Stub stub in tab.Stubs)
                {
                    var key = "B$" + banner.Name.ToLower().Trim() + "_S$" + stub.Name.ToLower().Trim();
                    if (dict.ContainsKey(key))
                    {
                        if (banner.Values.Count > stubIndex)
                            banner.Values[stubIndex] = dict[key];
                        else
                            banner.Values.Add(dict[key]);
                    }                        
                    // Pads a cell found in neither table, keeping each banner's Values as long as
                    // the stub list.
                    if (banner.Values.Count <= stubIndex)
                        banner.Values.Add(new DataPoint() { Value = 0, Perc = 0 });
                    stubIndex++;
                }
            }
            return tab;
        }    
    }
    /// <summary>
    /// Same fields as Table without its constructor, Clone or Merge; its lists start null.
    /// </summary>
    public class Data
    {
        public List<Stub> Stubs;
        public List<Banner> Banners;
        public bool stubActive { get; set; }
        public bool bannerActive { get; set; }
        public string QuestText { get; set; }
        public string Mode { get; set; }
        public string Type { get; set; }
        public string stubVar { get; set; }
        public string bannerVar { get; set; }
    }

    public class FreqData
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Label { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// Values holds one DataPoint per stub, in stub order, as Merge reads it.
    /// </summary>
    public class Banner
    {
        public string Id;
        public string Name;
        public string Color;
        public int? Base;
        public List<DataPoint> Values;
        public int Index;
        public Banner()
        {
            Values = new List<DataPoint>();
        }
    }

    public class Stub
    {
        public string Id;
        public string Name;
        public string Color;
        public int? Base;
        public int Index;
        public Stub()
        {
        }
    }
    public class DataPoint
    {
        public double Value;
        public double Perc;
        public double Base;
        public string Color;
        public string QuestText;
        public string Name;
        public int Index;
        public string Label;
    }
    /// <summary>
    /// Like DataPoint but without Name, and with a BSON document as Label.
    /// </summary>
    public class DataPoints
    {
        public double Value;
        public double Perc;
        public double Base;
        public string Color;
        public string QuestText;
        public int Index;
        public MongoDB.Bson.BsonDocument Label;
    }
}
