/*
 * Builds survey tabulations from MongoDB aggregation pipelines over one survey's records: counts,
 * sums, averages, frequencies, percentages and cross-tabulations, each returned as dictionaries of
 * DataPoint keyed by a value code, a variable name or a position. Each query method applies a
 * $match with the caller's filters when given, runs a $group, and then maps the groups onto the
 * variable's value labels, so labelled codes with no records still appear with 0. Averages divide
 * sums by responding counts, and percentages divide counts by a base from CountNotNull, CountAll
 * or CountAcross through GetPercent. The table builders turn these dictionaries into a Table whose
 * Stubs are rows and whose Banners are columns, keeping each banner's Values list at one DataPoint
 * per stub, in stub order. The remaining helpers prune or merge the rows and columns of a finished
 * Table in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aldabex.Helpers;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SpssLib.SpssDataset;

namespace PollStudioHelpers.Helpers
{
    /// <summary>
    /// Each instance is bound to one survey's collection by the constructor and keeps no other
    /// state between calls, so the query methods can be called in any order.
    /// </summary>
    public class DataHelper
    {
        /// <summary>
        /// Read-only handle to the survey's record collection, shared by every aggregation below.
        /// </summary>
        public readonly IMongoCollection<BsonDocument> Collection;
        public DataHelper(string surveyCode)
        {
            // The collection is looked up through MongoDbUtil from DataDAL's collection name and
            // the survey code.
            Collection = MongoDbUtil.GetCollection<BsonDocument>(DataDAL.CollectionName, surveyCode);
        }
        /// <summary>
        /// Counts records per value of crossByVar. With thoseResponding, a group counts only
        /// records whose variable field is not equal to BsonUndefined; otherwise it counts every
        /// record. Keys are crossByVar codes as strings. For example, labels 1 and 2 with only
        /// group 1 returned (Count 30) give "1" as 30 and "2" as 0, each carrying its label text.
        /// </summary>
        public Dictionary<string, DataPoint> CountAcross(VariableLabel variable, VariableLabel crossByVar, BsonDocument filters = null, bool thoseResponding = true)
        {

            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            // Grouping on the crossByVar field path makes _id the cross value of each group, and
            // records without that field share one group whose _id is null.
            var group = new BsonDocument
            {
                {"_id","$"+crossByVar.Name}
            };
            // The $cond adds 1 only when the $ne test against BsonUndefined holds and 0 otherwise,
            // so Count is the number of responses to variable within the group rather than the
            // group size.
            if (thoseResponding)
                group.Add(new BsonDocument
                    {
                        { "Count", new BsonDocument("$sum",
                            new BsonDocument
                                {
                                    { "$cond", new BsonArray
                                        {
                                            new BsonDocument{
                                                    {"$ne", new BsonArray{
                                                        "$"+variable.Name,
                                                        MongoDB.Bson.BsonUndefined.Value
                                                    }
                                                    }
                                            },
                                            1,
                                            0
                                        }
                                    }
                                }
                            )
                        }
                    });
            else
                group.Add(new BsonDocument { { "Count", new BsonDocument("$sum", 1) } });
            agg = agg.Group(group);
            var results = agg.ToList();
            var ret = new Dictionary<string, DataPoint>();
            // With value labels, the result follows the label list: every label gets an entry, in
            // label order, even when no record carries that code. Duplicate label values would
            // make Add throw ArgumentException.
            if (crossByVar.ValueLabels.Count > 0)
            {
                foreach (var vl in crossByVar.ValueLabels)
                {
                    // Groups are matched to labels by comparing _id, read through
                    // GetStringOrEmpty, with the label value's ToString().
                    var rs = results.FirstOrDefault(x => x.GetStringOrEmpty("_id") == vl.Value.ToString());
                    double count = rs == null ? 0 : rs.GetValue<double>("Count");
                    ret.Add(vl.Value.ToString(), new DataPoint{Value = count, Label = vl.Label});
                }
                // The group whose _id reads as empty is stored under the key "" with no label,
                // after all labelled entries.
                var sum = results.FirstOrDefault(x => String.IsNullOrEmpty(x.GetStringOrEmpty("_id")));
                if (sum != null)
                {
                    double count = Convert.ToDouble(sum["Count"]);
                    ret.Add("", new DataPoint { Value = count });
                } 
            }
            else
            {
                // Without value labels, every returned group becomes an entry keyed by its _id
                // string.
                foreach (BsonDocument rs in results)
                {
                    var _id = rs.GetStringOrEmpty("_id");
                    var count = rs.GetValue<double>("Count");
                    ret.Add(_id, new DataPoint {Value = count});
                }
            }
            return ret;
        }

        /// <summary>
        /// Counts every record that passes the filters. If nothing matches, the group stage returns
        /// no document, and GetValue on the null result gives 0.
        /// </summary>
        public double CountAll(BsonDocument filters = null)
        {
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            // An empty document as _id puts all matched records into a single group, so the
            // pipeline yields one document or none.
            var group = new BsonDocument
            {
                {"_id", new BsonDocument()},
                {"count", new BsonDocument("$sum", 1)}
            };
            agg = agg.Group(group);
            var results = agg.FirstOrDefault();
            return results.GetValue<double>("count");
        }

        /// <summary>
        /// Counts, in one pass, the records whose field is not equal to BsonUndefined for each
        /// variable: the group has a single _id and one conditional $sum per variable, named after
        /// that variable. The result is keyed by variable name and carries the variable label.
        /// </summary>
        public Dictionary<string, DataPoint> CountNotNull(VariableLabel[] variables, BsonDocument filters = null)
        {
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            var group = new BsonDocument
            {
                {"_id", new BsonDocument()}
            };
            // Each output field reuses the variable name, so a name repeated in variables would
            // make ret.Add below throw ArgumentException.
            foreach (VariableLabel v in variables)
                group.Add(v.Name,
                    new BsonDocument("$sum", 
                        new BsonDocument { 
                            { "$cond", 
                                new BsonArray{
                                    new BsonDocument{
                                        {"$ne", new BsonArray{
                                            "$"+v.Name,
                                            MongoDB.Bson.BsonUndefined.Value
                                        }}
                                    },
                                    1,
                                    0
                                }
                            }
                        }
                    ));
            agg = agg.Group(group);
            // As in CountAll, an empty match leaves results null, and GetValue then gives 0.
            var results = agg.ToList().FirstOrDefault();
            var ret = new Dictionary<string, DataPoint>();
            foreach (VariableLabel v in variables)
            {
                double count = results.GetValue<double>(v.Name);
                ret.Add(v.Name, new DataPoint {Value = count, Label = v.Label});
            }
            return ret;
        }

        /// <summary>
        /// Runs the same single-pass count as the array overload, for a List of variables, and
        /// treats an empty match the same way.
        /// </summary>
        public Dictionary<string, DataPoint> CountNotNull(List<VariableLabel> variables, BsonDocument filters = null)
        {
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            var group = new BsonDocument
            {
                {"_id", new BsonDocument()}
            };
            foreach (VariableLabel v in variables)
                group.Add(v.Name,
                    new BsonDocument("$sum",
                        new BsonDocument
                        {
                            { "$cond",
                                new BsonArray{
                                    new BsonDocument{
                                        {"$ne", new BsonArray{
                                            "$"+v.Name,
                                            MongoDB.Bson.BsonUndefined.Value
                                        }}
                                    },
                                    1,
                                    0
                                }
                            }
                        }
                    ));
            agg = agg.Group(group);
            var results = agg.ToList().FirstOrDefault();
            var ret = new Dictionary<string, DataPoint>();
            foreach (VariableLabel v in variables)
            {
                double count = results.GetValue<double>(v.Name);
                ret.Add(v.Name, new DataPoint { Value = count, Label = v.Label });
            }
            return ret;
        }

        /// <summary>
        /// Wraps the array overload for one variable. The key is always present because that
        /// overload adds every variable name, so the null test only covers a null DataPoint.
        /// </summary>
        public double CountNotNull(VariableLabel variable, BsonDocument filters = null)
        {
            var results = CountNotNull(new[] {variable}, filters);
            return results[variable.Name] != null ? results[variable.Name].Value : 0;
        }

        /// <summary>
        /// Sums each variable's field over the matched records in one grouped pass, and $sum skips
        /// values that are missing or not numeric. Unlike CountAll, a null result is tested here,
        /// which gives 0 for every variable.
        /// </summary>
        public Dictionary<string, DataPoint> Sum(VariableLabel[] variables, BsonDocument filters = null)
        {
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            var group = new BsonDocument
            {
                {"_id", new BsonDocument()}
            };
            foreach (VariableLabel v in variables)
                group.Add(v.Name, new BsonDocument("$sum", "$" + v.Name));
            agg = agg.Group(group);
            var results = agg.ToList().FirstOrDefault();
            var ret = new Dictionary<string, DataPoint>();
            foreach (VariableLabel v in variables)
            {
                double count = results == null ? 0 : results.GetValue<double>(v.Name);
                ret.Add(v.Name, new DataPoint {Value = count, Label = v.Label});
            }
            return ret;
        }

        /// <summary>
        /// Takes the sum for one variable from the array overload, whose result always holds the
        /// variable's name as a key.
        /// </summary>
        public double Sum(VariableLabel variable, BsonDocument filters = null)
        {
            var results = Sum(new[] {variable}, filters);
            return results[variable.Name].Value;
        }

        /// <summary>
        /// Sums variable within each crossByVar group, keyed by cross value strings as in
        /// CountAcross. With value labels every label gets an entry, 0 when absent, but no "" entry
        /// is made for records that lack the cross value. Without labels every group is returned.
        /// </summary>
        public Dictionary<string, DataPoint> SumAcross(VariableLabel variable, VariableLabel crossByVar, BsonDocument filters = null, bool thoseResponding = true)
        {
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            var group = new BsonDocument
            {
                { "_id", "$" + crossByVar.Name }
            };
            // The output field is named "sum" here, while CountAcross uses "Count"; the readers
            // below depend on these exact names.
            group.Add("sum", new BsonDocument("$sum", "$" + variable.Name));
            agg = agg.Group(group);
            var results = agg.ToList();
            
            var ret = new Dictionary<string, DataPoint>();
            if (crossByVar.ValueLabels.Count > 0)
            {
                foreach (var vl in crossByVar.ValueLabels)
                {
                    var rs = results.FirstOrDefault(x => x.GetStringOrEmpty("_id") == vl.Value.ToString());
                    double sum = rs == null ? 0 : Convert.ToDouble(rs["sum"]);
                    ret.Add(vl.Value.ToString(), new DataPoint { Value = sum, Label = vl.Label});
                }
            }
            else
            {
                foreach (BsonDocument rs in results)
                {
                    var _id = rs.GetStringOrEmpty("_id");
                    var sum = rs.GetValue<double>("sum");
                    ret.Add(_id, new DataPoint {Value = sum});
                }
            }
            return ret;
        }

        /// <summary>
        /// Averages each variable over its responding records. Sum and CountNotNull run as two
        /// pipelines with the same filters, and the sum points are rewritten in place. For example,
        /// a sum of 45 over 12 responses becomes 3.75 with Base 12. When the count is 0, the point
        /// keeps its summed value and Base is not set.
        /// </summary>
        public Dictionary<string, DataPoint> Avg(VariableLabel[] variables, BsonDocument filters = null)
        {
            var sumDict = Sum(variables, filters);
            var countDict = CountNotNull(variables, filters);
            // Both dictionaries are keyed by the same variable names, so indexing countDict with a
            // sumDict key finds an entry.
            foreach (string x in sumDict.Keys)
                if (countDict[x].Value != 0)
                {
                    sumDict[x].Value = Math.Round(sumDict[x].Value/countDict[x].Value, 2);
                    sumDict[x].Base = countDict[x].Value;
                }
            return sumDict;
        }

        /// <summary>
        /// Takes the average for one variable from the array overload.
        /// </summary>
        public double Avg(VariableLabel variable, BsonDocument filters = null)
        {
            var results = Avg(new[] {variable}, filters);
            return results[variable.Name].Value;
        }

        /// <summary>
        /// Averages variable within each crossByVar group by dividing SumAcross by CountAcross,
        /// counting responding records only, with the same filters for both. With labels, both
        /// results hold every label value, and CountAcross may add a "" entry that is never read;
        /// without labels, both hold the groups of the same pipeline. For example, a sum of 7 over
        /// 3 responses gives 2.33.
        /// </summary>
        public Dictionary<string, DataPoint> AvgAcross(VariableLabel variable, VariableLabel crossByVar,
            BsonDocument filters = null)
        {
            var sumDict = SumAcross(variable, crossByVar, filters);
            var countDict = CountAcross(variable, crossByVar, filters);
            foreach (string x in sumDict.Keys)
                if (countDict[x].Value != 0)
                {
                    sumDict[x].Value = Math.Round(sumDict[x].Value/countDict[x].Value, 2);
                    sumDict[x].Base = countDict[x].Value;
                }
            return sumDict;
        }

        /// <summary>
        /// Runs AvgAcross once per variable and pivots the results so the outer key is the cross
        /// value and the inner key is the variable name. For example, variables q1 and q2 crossed
        /// by values 1 and 2 give "1" holding q1 and q2, and "2" holding q1 and q2.
        /// </summary>
        public Dictionary<string, Dictionary<string, DataPoint>> AvgAcrossMultiVar(VariableLabel[] variables,
            VariableLabel crossByVar, BsonDocument filters = null)
        {
            var ret = new Dictionary<string, Dictionary<string, DataPoint>>();
            foreach (VariableLabel v in variables)
            {
                var avgs = AvgAcross(v, crossByVar, filters);
                foreach (string key in avgs.Keys)
                {
                    // A cross value can first appear under any variable, so its outer entry is
                    // created on demand; a repeated variable name would make the inner Add throw.
                    if (!ret.ContainsKey(key))
                        ret.Add(key, new Dictionary<string, DataPoint>());
                    // The Label that AvgAcross took from the cross value is replaced with the
                    // variable label, because these points become rows named after variables.
                    avgs[key].Label = v.Label;
                    ret[key].Add(v.Name, avgs[key]);
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds a table with variables as rows and one banner per crossByVar label that has
        /// averages, in label order. The first matching label creates the table through
        /// DictToTableKeyAsStub, with excludedCrossVarValues as the keys to skip; later labels go
        /// through AddBannerToTable with no excluded keys. With no matching label an empty Table is
        /// returned.
        /// </summary>
        public Table AvgAcrossMultiVarTable(VariableLabel[] variables, VariableLabel crossByVar,
            BsonDocument filters = null, string[] excludedCrossVarValues = null, bool suppressZeroValues = true)
        {
            var dict = AvgAcrossMultiVar(variables, crossByVar, filters);
            Table table = null;
            foreach (ValueLabel valLbl in crossByVar.ValueLabels)
            {
                // A label whose value never appears in the averages is skipped, so no column is
                // made for it.
                var key = dict.Keys.FirstOrDefault(x => x == valLbl.Value.ToString());
                if (key != null)
                {
                    var vals = dict[key];
                    var banner = new Banner {Id = key, Name = valLbl.Label, Color = valLbl.Color };
                    if(table == null)
                        table = DictToTableKeyAsStub(vals, banner, excludedCrossVarValues, suppressZeroValues);
                    else
                        AddBannerToTable(table, vals, banner, null,suppressZeroValues);
                }
            }
            return table ?? new Table();
        }

        /// <summary>
        /// Counts records per value of variable and shapes the result in one of three ways. With
        /// null ValueLabels, keys are positions "0", "1", ... in sorted order and labels are the
        /// raw values. With labels, every label gets its code as key, plus a "" "No Answer" entry
        /// when such a group exists. With an empty label list, keys are the raw _id strings.
        /// </summary>
        public Dictionary<string, DataPoint> FreqSingleResp(VariableLabel variable, BsonDocument filters = null)
        {
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            var group = new BsonDocument
            {
                {"_id", "$" + variable.Name},
                {"count", new BsonDocument("$sum", 1)}
            };
            agg = agg.Group(group);
            var results = agg.ToList();

            // The sort uses BsonDocument's own comparison, and it sets the order of the positional
            // keys in the unlabelled branch.
            results.Sort();
            var ret = new Dictionary<string, DataPoint>();            
            if (variable.ValueLabels == null)
            {
                var index = 0;
                foreach (BsonDocument r in results)
                {
                    var count = r == null ? 0 : r.GetValue<double>("count");
                    // The label is _id read through GetValue<string>, with "No Answer" when that
                    // read gives null.
                    var _id = r == null ? "" : (r.GetValue<string>("_id") != null ? r.GetValue<string>("_id") : "No Answer");
                    ret.Add(index.ToString(), new DataPoint { Value = count, Label = _id });
                    index++;
                }
            }
            else if (variable.ValueLabels.Count > 0)
            {
                foreach (var vl in variable.ValueLabels)
                {
                    var rs = results.FirstOrDefault(x => x.GetStringOrEmpty("_id") == vl.Value.ToString());
                    double count = rs == null ? 0 : rs.GetValue<double>("count");
                    ret.Add(vl.Value.ToString(), new DataPoint { Value = count, Label = vl.Label });
                }
                // Labelled codes come first, in label order, and the "No Answer" entry last, so
                // table rows built from this keep that order.
                var sum = results.FirstOrDefault(x => String.IsNullOrEmpty(x.GetStringOrEmpty("_id")));
                if (sum != null)
                {
                    double count = Convert.ToDouble(sum["count"]);
                    ret.Add("", new DataPoint { Value = count, Label = "No Answer"});
                }
            }
            else
            {
                foreach (BsonDocument rs in results)
                {
                    var _id = rs.GetStringOrEmpty("_id");
                    var count = rs.GetValue<double>("count");
                    ret.Add(_id, new DataPoint { Value = count });
                }
            }
            return ret;
        }
        /// <summary>
        /// Groups by the raw answer, sorts, and keys rows by position, with the answer as Label and
        /// "Answer" when _id reads as null. Value labels are never consulted.
        /// </summary>
        public Dictionary<string, DataPoint> FreqOpenEndResp(VariableLabel variable, BsonDocument filters = null)
        {
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            var group = new BsonDocument
            {
                {"_id", "$" + variable.Name},
                {"count", new BsonDocument("$sum", 1)}
            };
            agg = agg.Group(group);
            var results = agg.ToList();
            results.Sort();
            var ret = new Dictionary<string, DataPoint>();
            var index = 0;
            foreach (BsonDocument r in results)
            {
                var count = r == null ? 0 : r.GetValue<double>("count");
                var _id = r == null ? "" : (r.GetValue<string>("_id") != null ? r.GetValue<string>("_id") : "Answer");
                ret.Add(index.ToString(), new DataPoint { Value = count, Label = _id });
                index++;
            }
            return ret;
        }
        
        /// <summary>
        /// Builds one inner dictionary per value label of variable from the caller-supplied list of
        /// grouped records, which must not be null because it is filtered for every label. For each
        /// label, list1 keeps the records of list whose first _id part equals the label's value and
        /// whose _id has at least two parts. FillCrossVarSubKeysNew then fills the rows from list1,
        /// using the whole list for bases.
        /// </summary>
        public Dictionary<string, Dictionary<string, DataPoint>> FreqSingleResponse2(VariableLabel variable, BsonDocument filters = null, List<VariableLabel> BannerList = null, List<BsonDocument> list = null)

        {
            Dictionary<string, Dictionary<string, DataPoint>> ret = new Dictionary<string, Dictionary<string, DataPoint>>();

            if (variable.ValueLabels.Count > 0)
            {
                

                for (int i = 0; i < variable.ValueLabels.Count; i++)
                {
                    var agg = Collection.Aggregate();
                    if (filters != null)
                        agg = agg.Match(filters);

                    var _id = new BsonDocument();
                    _id.Add(variable.ValueLabels[i].Label, "$" + variable.ValueLabels[i].Label);
                    _id.Add(variable.Name, "$" + variable.Name);
                    
                    agg = agg.Group(new BsonDocument
                       {
                       {"_id",_id},
                        {"count", new BsonDocument("$sum", 1)}
                       }); 

                    var results = agg.ToList().Where(x => x["_id"] != BsonNull.Value && x["_id"].AsBsonDocument.Count() > 0).ToList();
                    
                    if (variable.ValueLabels[i] != null)
                    {
                        var cvl = variable.ValueLabels[i];
                            {
                               var list1 = list.Where(x => x["_id"][0].ToString() == cvl.Value.ToString() && x["_id"].AsBsonDocument.Count() >=2).ToList();

                                var vdict = FillCrossVarSubKeysNew(variable, cvl, list, list1);
                            
                            // Using ret.Count as the key numbers the entries "0", "1", ... in
                            // arrival order, so a label whose dictionary came back empty leaves no
                            // gap.
                            if (vdict.Keys.Count > 0)
                                    ret.Add(ret.Count.ToString(), vdict);
                            }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Counts, for each variable, the records whose value is among values, which defaults to
        /// {1}, the usual code for a ticked option. One value uses $eq and several use $in. An
        /// empty match leaves results null, and every count is then 0.
        /// </summary>
        public Dictionary<string, DataPoint> FreqMultiResp(List<VariableLabel> variables, BsonDocument filters = null,
            int[] values = null)
        {
            // An empty array is kept as given and reaches the $in branch with an empty list, so
            // every count is 0.
            if (values == null)
                values = new[] {1};
            var agg = Collection.Aggregate();
            if (filters != null)
                agg = agg.Match(filters);
            var group = new BsonDocument
            {
                {"_id", new BsonDocument()}
            };
            foreach (VariableLabel v in variables)
            {
                BsonDocument expr;
                // For example, values {1} builds $eq on "$q1" and 1, and values {1, 2} builds $in
                // on "$q1" and [1, 2]; either test is wrapped in $cond, so each matching record
                // adds 1.
                if (values.Length == 1)
                    expr = new BsonDocument("$eq", new BsonArray(new object[] {"$" + v.Name, values[0]}));
                else
                {
                    var vaList = new BsonArray();
                    foreach (int va in values)
                        vaList.Add(va);
                    expr = new BsonDocument("$in", new BsonArray(new object[] {"$" + v.Name, vaList}));
                }
                group.Add(v.Name, new BsonDocument
                {
                    {"$sum", new BsonDocument
                        {
                            {"$cond", new BsonArray(new object[] {expr, 1, 0})}
                        }
                    }
                });
            }
            agg = agg.Group(group);
            var results = agg.FirstOrDefault();
            var ret = new Dictionary<string, DataPoint>();
            foreach (VariableLabel v in variables)
            {
                double count = results.GetValue<double>(v.Name);
                ret.Add(v.Name, new DataPoint {Value = count, Label = v.Label});
            }
            return ret;
        }

        /// <summary>
        /// Adds percentages to FreqSingleResp. The base is CountNotNull when thoseResponding and
        /// CountAll otherwise, and every row, "No Answer" included, gets that same base. For
        /// example, 30 of a base of 120 gives Perc 25 and Base 120. The frequency points are
        /// updated in place and get Name set to their key.
        /// </summary>
        public Dictionary<string, DataPoint> PercSingleResp(VariableLabel variable, BsonDocument filters = null,
            bool thoseResponding = true)
        {
            var dict = FreqSingleResp(variable, filters);
            var ret = new Dictionary<string, DataPoint>();
            double count;
            if (thoseResponding)
                count = CountNotNull(variable, filters);
            else
                count = CountAll(filters);
            foreach (string key in dict.Keys)
            {
                DataPoint dp = dict[key];
                dp.Perc = GetPercent(dp.Value, count);
                dp.Base = count;
                dp.Name = key;
                ret.Add(key, dp);
            }
            return ret;
        }

        /// <summary>
        /// Adds percentages to FreqMultiResp. With thoseResponding, each variable gets its own base
        /// from CountNotNull, so equal counts can give different percentages; otherwise one
        /// CountAll base serves all variables. For example, 15 ticks on a variable with 60
        /// responses gives Perc 25. New DataPoints are created, so the frequency points are not
        /// changed.
        /// </summary>
        public Dictionary<string, DataPoint> PercMultiResp(List<VariableLabel> variables, BsonDocument filters = null, int[] values = null,
            bool thoseResponding = true)
        {
            if (values == null)
                values = new[] { 1 };
            var ret = new Dictionary<string, DataPoint>();
            var dict = FreqMultiResp(variables, filters, values);
            if (thoseResponding)
            {
                var countDict = CountNotNull(variables, filters);
                foreach (string key in dict.Keys)
                {
                    var count = countDict.GetValue(key).Value;
                    var perc = GetPercent(dict[key].Value, count);
                    ret.Add(key, new DataPoint{Value = dict[key].Value, Perc = perc, Base = count, Label = dict[key].Label});
                }
            }
            else
            {
                var count = CountAll(filters);
                foreach (string key in dict.Keys)
                {
                    var perc = GetPercent(dict[key].Value, count);
                    ret.Add(key, new DataPoint { Value = dict[key].Value, Perc = perc, Base = count, Label = dict[key].Label });
                }
            }
            return ret;
        }

        /// <summary>
        /// Builds a one-banner table of FreqSingleResp with the variable as its banner. False is
        /// passed for suppression, so zero-count rows are kept whatever suppressZeroValues says.
        /// </summary>
        public Table FreqSingleRespTable(VariableLabel variable, BsonDocument filters = null, 
            string[] excludedVarValues = null, bool suppressZeroValues = true)
        {
            var dict = FreqSingleResp(variable, filters);
            var table = DictToTableKeyAsStub(dict, new Banner {Id = variable.Name, Name = variable.Label},
                excludedVarValues, false);
            return table;
        }
        /// <summary>
        /// Builds the open-ended counterpart of FreqSingleRespTable, with positional rows, and
        /// likewise keeps zero-count rows.
        /// </summary>
        public Table FreqOpenEndRespTable(VariableLabel variable, BsonDocument filters = null,
            string[] excludedVarValues = null, bool suppressZeroValues = true)
        {
            var dict = FreqOpenEndResp(variable, filters);
            var table = DictToTableKeyAsStub(dict, new Banner { Id = variable.Name, Name = variable.Label },
                excludedVarValues, false);
            return table;
        }

        /// <summary>
        /// Passes suppressZeroValues on, so by default labelled codes that no one chose are dropped
        /// from the rows.
        /// </summary>
        public Table PercSingleRespTable(VariableLabel variable, BsonDocument filters = null,
            string[] excludedVarValues = null, bool suppressZeroValues = true)
        {
            var dict = PercSingleResp(variable, filters);
            var table = DictToTableKeyAsStub(dict, new Banner {Id = variable.Name, Name = variable.Label},
                excludedVarValues, suppressZeroValues);
            return table;
        }

        /// <summary>
        /// Builds a table whose rows are the variables and whose single banner has Id "Freq" and no
        /// name.
        /// </summary>
        public Table FreqMultiRespTable(List<VariableLabel> variables, BsonDocument filters = null,
            int[] values = null, string[] excludedVarValues = null, bool suppressZeroValues = true)
        {
            var dict = FreqMultiResp(variables, filters, values);
            var table = DictToTableKeyAsStub(dict, new Banner { Id = "Freq" },
                excludedVarValues, suppressZeroValues);
            return table;
        }

        /// <summary>
        /// Percentages of the given codes, code 1 when values is null.
        /// </summary>
        public Table PercMultiRespTable(List<VariableLabel> variables, BsonDocument filters = null,
            int[] values = null, string[] excludedVarValues = null, bool suppressZeroValues = true)
        {
            var dict = PercMultiResp(variables, filters, values);
            var table = DictToTableKeyAsStub(dict, new Banner { Id = "Perc" },
                excludedVarValues, suppressZeroValues);
            return table;
        }

        /// <summary>
        /// Fills the rows of one cross-tab column. crossVarRecords holds this column's groups that
        /// have both _id parts, in CrossTab's order (cross value first, variable value second), and
        /// list holds all groups for the bases. With labels, each label gets its count, percentage
        /// and base, and a "No Answer" row is added only for a non-zero one-part group. Without
        /// labels, rows are keyed by the second _id part and get no percentage.
        /// </summary>
        private Dictionary<string, DataPoint> FillCrossVarSubKeys(VariableLabel variable, string crossVarKey, List<BsonDocument> list, List<BsonDocument> crossVarRecords)
        {
            var dict = new Dictionary<string, DataPoint>();
            if (variable.ValueLabels.Count > 0)
            {
                foreach (var vl in variable.ValueLabels)
                {
                    var rs = crossVarRecords.FirstOrDefault(x => x["_id"][1].ToString() == vl.Value.ToString());
                    var variablesWithCrossVarGroupedIds = list.Where(x => x["_id"][0].ToString() == crossVarKey).ToList();
                    // cSum adds every group in list whose first part is crossVarKey, one-part
                    // groups included, so it counts all the column's records. For example, groups
                    // (1,1):20, (1,2):30 and (1):10 give cSum 60 for column 1, so label 1 gets 20
                    // with Perc 33.33, and the "No Answer" row gets 10 with Perc 16.67.
                    double cSum = 0;
                    for (int j = 0; j < variablesWithCrossVarGroupedIds.Count; j++)
                    {
                        var cid = variablesWithCrossVarGroupedIds[j];
                        var c = cid == null ? 0 : cid.GetValue<double>("count");
                        cSum += c;
                    }
                    var count = rs == null ? 0 : rs.GetValue<double>("count");
                    var perc = GetPercent(count, cSum);
                    dict.Add(vl.Value.ToString(), new DataPoint { Value = count, Label = vl.Label, Perc = perc, Base = cSum });
                }
                // A one-part _id matching crossVarKey holds the column's records that have no
                // value for variable.
                var sum = list.FirstOrDefault(x => x["_id"][0].ToString() == crossVarKey && x["_id"].AsBsonDocument.Count() == 1);
                if (sum != null)
                {
                    double count = Convert.ToDouble(sum["count"]);
                    var variablesWithCrossVarGroupedIds = list.Where(x => x["_id"][0].ToString() == crossVarKey).ToList();
                    double cSum = 0;
                    for (int j = 0; j < variablesWithCrossVarGroupedIds.Count; j++)
                    {
                        var cid = variablesWithCrossVarGroupedIds[j];
                        var c = cid == null ? 0 : cid.GetValue<double>("count");
                        cSum += c;
                    }
                    var perc = GetPercent(count, cSum);
                    if (count > 0) dict.Add("", new DataPoint { Value = count, Label = "No Answer" , Perc = perc, Base = cSum});
                }
            }
            else
            {
                foreach (BsonDocument r in crossVarRecords)
                {
                    var key = r["_id"][1].ToString();
                    var value = r.GetValue<double>("count");
                    dict.Add(key, new DataPoint { Value = value });
                }
            }

            return dict;
        }


        /// <summary>
        /// Fills rows as FillCrossVarSubKeys does, but takes the cross ValueLabel itself and stamps
        /// rows with QuestText set to its label text and Name set to its value, which
        /// CrossTabDictToTableBannerWise reads back. With null ValueLabels it sorts crossVarRecords
        /// in place, which is the caller's list, and keys rows by position, with the raw second _id
        /// part as the label.
        /// </summary>
        private Dictionary<string, DataPoint> FillCrossVarSubKeysNew(VariableLabel variable, ValueLabel crossVar, List<BsonDocument> list, List<BsonDocument> crossVarRecords)
        {
            var dict = new Dictionary<string, DataPoint>();
            var crossVarKey = crossVar.Value.ToString();
            if (variable.ValueLabels == null)
            {
                crossVarRecords.Sort();
                var index = 0;
                foreach (BsonDocument r in crossVarRecords)
                {
                    var count = r == null ? 0 : r.GetValue<double>("count");
                    var variablesWithCrossVarGroupedIds = list.Where(x => x["_id"][0].ToString() == crossVarKey).ToList();
                    double cSum = 0;
                    for (int j = 0; j < variablesWithCrossVarGroupedIds.Count; j++)
                    {
                        var cid = variablesWithCrossVarGroupedIds[j];
                        var c = cid == null ? 0 : cid.GetValue<double>("count");
                        cSum += c;
                    }
                    var perc = GetPercent(count, cSum);
                    var _id = r == null ? "" : r["_id"][1].ToString();
                    dict.Add(index.ToString(), new DataPoint { Value = count, Label = _id, Perc = perc, Base = cSum, QuestText = crossVar.Label, Name = crossVarKey });
                    index++;
                }
            }
            else if (variable.ValueLabels.Count > 0)
            {
                foreach (var vl in variable.ValueLabels)
                {
                    var rs = crossVarRecords.FirstOrDefault(x => x["_id"][1].ToString() == vl.Value.ToString());
                    var variablesWithCrossVarGroupedIds = list.Where(x => x["_id"][0].ToString() == crossVarKey).ToList();
                    double cSum = 0;
                    for (int j = 0; j < variablesWithCrossVarGroupedIds.Count; j++)
                    {
                        var cid = variablesWithCrossVarGroupedIds[j];
                        var c = cid == null ? 0 : cid.GetValue<double>("count");
                        cSum += c;
                    }
                    var count = rs == null ? 0 : rs.GetValue<double>("count");
                    var perc = GetPercent(count, cSum);
                    dict.Add(vl.Value.ToString(), new DataPoint { Value = count, Label = vl.Label, Perc = perc, Base = cSum, QuestText = crossVar.Label, Name = crossVarKey });
                }
                var sum = list.FirstOrDefault(x => x["_id"][0].ToString() == crossVarKey && x["_id"].AsBsonDocument.Count() == 1);
                if (sum != null)
                {
                    double count = Convert.ToDouble(sum["count"]);
                    var variablesWithCrossVarGroupedIds = list.Where(x => x["_id"][0].ToString() == crossVarKey).ToList();
                    double cSum = 0;
                    for (int j = 0; j < variablesWithCrossVarGroupedIds.Count; j++)
                    {
                        var cid = variablesWithCrossVarGroupedIds[j];
                        var c = cid == null ? 0 : cid.GetValue<double>("count");
                        cSum += c;
                    }
                    var perc = GetPercent(count, cSum);
                    // The "No Answer" row has Name but no QuestText, and it is added after the
                    // label rows, so the first row of a non-empty result always carries QuestText.
                    if (count > 0) dict.Add("", new DataPoint { Value = count, Label = "No Answer", Perc = perc, Base = cSum, Name = crossVarKey });
                }
            }
            else
            {
                foreach (BsonDocument r in crossVarRecords)
                {
                    var key = r["_id"][1].ToString();
                    var value = r.GetValue<double>("count");
                    dict.Add(key, new DataPoint { Value = value, QuestText = crossVar.Label, Name = crossVarKey });
                }
            }

            return dict;
        }

        /// <summary>
        /// Builds a cross-tab with column percentages. Each cell's Perc and Base are replaced using
        /// CountAcross, the number of records in that column whose variable field is not equal to
        /// BsonUndefined. For example, a cell counting 20 in a column with 50 such records gets
        /// Perc 40 and Base 50. The all-record base set by FillCrossVarSubKeys is overwritten.
        /// </summary>
        public Dictionary<string, Dictionary<string, DataPoint>> PercCrossTab(VariableLabel variable,
            VariableLabel crossByVar, BsonDocument filters = null, bool thoseResponding = true)
        {
            var dict = CrossTab(variable, crossByVar, filters);
            var crossVarDict = CountAcross(variable, crossByVar, filters);
            // crossVarDict is indexed with each CrossTab key, so a column missing from CountAcross
            // would throw KeyNotFoundException.
            foreach (string key in dict.Keys)
            {
                var vDict = dict[key];
                for (int i = 0; i < vDict.Keys.Count; i++)
                {
                    var vKey = vDict.Keys.ElementAt(i);
                    vDict[vKey].Perc = GetPercent(vDict[vKey].Value, crossVarDict[key].Value);
                    vDict[vKey].Base = crossVarDict[key].Value;
                }
            }
            return dict;
        }

        /// <summary>
        /// Counts records for every (crossByVar, variable) pair in one pipeline and returns column
        /// dictionaries keyed by cross value, each holding rows keyed by variable value.
        /// </summary>
        public Dictionary<string, Dictionary<string, DataPoint>> CrossTab(VariableLabel variable, VariableLabel crossByVar, BsonDocument filters = null)
        {

            var agg = Collection.Aggregate();
            if (filters != null) agg = agg.Match(filters);
            // crossByVar is added to _id first, so position 0 of each group's _id is the cross
            // value and position 1 the variable value; FillCrossVarSubKeys and the filters below
            // rely on that order.
            var _id = new BsonDocument();
            _id.Add(crossByVar.Name, "$" + crossByVar.Name);
            _id.Add(variable.Name, "$" + variable.Name);
            agg = agg.Group(new BsonDocument
                {
                    {"_id",_id},
                    {"count", new BsonDocument("$sum", 1)}
                });
            // Groups whose _id is null or an empty document carry neither value and are dropped.
            var results = agg.ToList().Where(x => x["_id"] != BsonNull.Value && x["_id"].AsBsonDocument.Count() > 0).ToList();

            var dict = new Dictionary<string, Dictionary<string, DataPoint>>();

            // With labels, columns follow the label order, and a column is kept only when
            // FillCrossVarSubKeys returns at least one row.
            if (crossByVar.ValueLabels.Count > 0)
            {
                foreach (var cvl in crossByVar.ValueLabels)
                {
                    var list = results.Where(x => x["_id"][0].ToString() == cvl.Value.ToString() && x["_id"].AsBsonDocument.Count() >= 2).ToList(); //added >=2 condition to exclude banner level 0 count where variable value label doesn't exists
                    var vdict = FillCrossVarSubKeys(variable, cvl.Value.ToString(), results, list);
                    if (vdict.Keys.Count > 0)
                        dict.Add(cvl.Value.ToString(), vdict);
                }
            }
            else
            {

                // Without labels, the columns are the distinct cross values seen in the data, in
                // order of first appearance.
                var keys = results.Select(x => x["_id"][0].ToString()).Distinct();
                foreach (string key in keys)
                {
                    // As above, two _id parts are required, so records without a variable value
                    // reach FillCrossVarSubKeys only through results, as its "No Answer" row.
                    var list = results.Where(x => x["_id"][0].ToString() == key && x["_id"].AsBsonDocument.Count() >= 2).ToList();
                    var vdict = FillCrossVarSubKeys(variable, key, results, list);
                    if (vdict.Keys.Count > 0)
                        dict.Add(key, vdict);
                }
            }
            return dict;

        }


        //Banner wise cross tab
        public Dictionary<string, Dictionary<string, DataPoint>> CrossTabBannerWise(VariableLabel variable, List<VariableLabel> BannerList, BsonDocument filters = null)

        {
            // Builds a cross-tab across several banner variables. One pipeline per banner groups
            // by (banner value, variable value), and each label of that banner yields one column
            // through FillCrossVarSubKeysNew. All columns share one dictionary keyed by position,
            // in banner then label order, and each column's cross value and label travel in the
            // rows' Name and QuestText. A banner with null ValueLabels adds no columns, and
            // BannerList must not be null.
            Dictionary<string, Dictionary<string, DataPoint>> ret = new Dictionary<string, Dictionary<string, DataPoint>>();
            Dictionary<string, DataPoint> d = new Dictionary<string, DataPoint>();

            if (BannerList.Count > 0)
            {
                for(int q = 0; q < BannerList.Count; q++)
                {
                    var agg = Collection.Aggregate();
                    if (filters != null)
                        agg = agg.Match(filters);

                    var _id = new BsonDocument();
                    // The banner field goes first, so _id position 0 is the banner value, as
                    // FillCrossVarSubKeysNew and the filter below expect.
                    _id.Add(BannerList[q].Name, "$" + BannerList[q].Name); //for banners
                    _id.Add(variable.Name, "$" + variable.Name);           // for stubs

                    agg = agg.Group(new BsonDocument
                       {
                       {"_id",_id},
                        {"count", new BsonDocument("$sum", 1)}
                       });

                    var results = agg.ToList().Where(x => x["_id"] != BsonNull.Value && x["_id"].AsBsonDocument.Count() > 0).ToList();

                    if (BannerList[q].ValueLabels != null)
                    {
                        foreach (var cvl in BannerList[q].ValueLabels)
                        {
                            var list = results.Where(x => x["_id"][0].ToString() == cvl.Value.ToString() && x["_id"].AsBsonDocument.Count() >= 2).ToList(); //added >=2 condition to exclude banner level 0 count where variable value label doesn't exists
                            var vdict = FillCrossVarSubKeysNew(variable, cvl, results, list);
                            if (vdict.Keys.Count > 0)
                                ret.Add(ret.Count.ToString(), vdict);
                        }
                    }
                }
            }
            return ret;

        }

        //banner wise
        public Table CrossTabTable(VariableLabel variable, VariableLabel crossByVar,List<VariableLabel> StubList, List<VariableLabel> BannerList, BsonDocument filters = null,
            string[] excludedVarValues = null, string[] excludedCrossVarValues = null, bool suppressZeroValues = true)
        {
            // Builds the banner-wise table from CrossTabBannerWise and records variable.QuestCode
            // as the table's stubVar.
            var dict = CrossTabBannerWise(variable, BannerList, filters);
            Table table = CrossTabDictToTableBannerWise(dict, BannerList, excludedVarValues, excludedCrossVarValues, suppressZeroValues);
            table.stubVar = variable.QuestCode;
            return table;
        }

        //Banner wise cross tab

        private Table CrossTabDictToTableBannerWise(Dictionary<string, Dictionary<string, DataPoint>> dict, List<VariableLabel> BannerList, string[] excludedVarValues = null,
            string[] excludedCrossVarValues = null, bool suppressZeroValues = true)
        {
            // The first column builds the table with zero rows kept; later columns may add rows
            // and do honour suppressZeroValues.
            Table table = null;
            foreach (string key in dict.Keys)
            {
                // The keys are positions; each point carries its cross value in Name.
                if (excludedCrossVarValues != null && excludedCrossVarValues.Contains(dict[key].ElementAt(0).Value.Name))
                    continue;
                var banner = new Banner {Id = key };
                var values = dict[key];
                // QuestText.ToString relies on the first row having QuestText, which
                // FillCrossVarSubKeysNew guarantees for non-empty columns. Base is the column's
                // record count, converted to int.
                banner.Name = values.ElementAt(0).Value.QuestText.ToString();
                banner.Base = Convert.ToInt32(values.ElementAt(0).Value.Base);
                if (table == null)
                    table = DictToTableKeyAsStub(values, banner, excludedVarValues, false);
                else
                    AddBannerToTable(table, values, banner, excludedVarValues, suppressZeroValues);
            }
            return table ?? new Table();
        }

        /// <summary>
        /// Turns a cross-tab dictionary keyed by cross value into a Table with one banner per
        /// column, skipping excluded cross values. Name, Color and Base come from the matching
        /// crossByVar label, and a column without a label keeps only its Id. The first column's
        /// rows are never suppressed, and later columns add new rows through AddBannerToTable.
        /// </summary>
        private Table CrossTabDictToTable(Dictionary<string, Dictionary<string, DataPoint>> dict, VariableLabel crossByVar, string[] excludedVarValues = null,
            string[] excludedCrossVarValues = null, bool suppressZeroValues = true)
        {
            Table table = null;
            foreach (string key in dict.Keys)
            {
                if (excludedCrossVarValues != null && excludedCrossVarValues.Contains(key))
                    continue;
                var banner = new Banner {Id = key};
                var valueLabel = crossByVar.ValueLabels.FirstOrDefault(x => x.Value.ToString() == key);
                var values = dict[key];
                if (valueLabel != null)
                {
                    banner.Name = valueLabel.Label;
                    banner.Color = valueLabel.Color;
                    // Every row of a column carries the same Base, so reading the first row's Base
                    // gives the column base.
                    banner.Base = Convert.ToInt32(values.ElementAt(0).Value.Base);
                }
                if (table == null)
                    table = DictToTableKeyAsStub(values, banner, excludedVarValues, false);
                else
                    AddBannerToTable(table, values, banner,excludedVarValues, suppressZeroValues);
            }
            return table ?? new Table();
        }

        /// <summary>
        /// Builds a table whose column Bases come from PercCrossTab and so count responding
        /// records.
        /// </summary>
        public Table PercCrossTabTable(VariableLabel variable, VariableLabel crossByVar,
            BsonDocument filters = null, string[] excludedVarValues = null, string[] excludedCrossVarValues = null,
            bool thoseResponding = true, bool suppressZeroValues = true)
        {
            var dict = PercCrossTab(variable, crossByVar, filters, thoseResponding);
            var table = CrossTabDictToTable(dict, crossByVar, excludedVarValues, excludedCrossVarValues, suppressZeroValues);
            return table;
        }

        /// <summary>
        /// Builds a table with one row per variable and one banner per cross value, where each cell
        /// sums the counts of the chosen codes from that variable's PercCrossTab. Only codes found
        /// both in values and in the variable's own ValueLabels are summed, so ValueLabels must not
        /// be null. For example, with values {1} and column 1 holding rows "1":20 and "2":30, the
        /// cell is 20. Percentages are not carried into the cells.
        /// </summary>
        public Table PercCrossTabMultiRespTable(VariableLabel[] variables, VariableLabel crossByVar,
            BsonDocument filters = null, int[] values = null, string[] excludedCrossVarValues = null,
            bool thoseResponding = true, bool suppressZeroValues = true)
        {
            Table table = null;
            if (values == null)
                values = new[] {1};
            foreach (VariableLabel v in variables)
            {
                string[] valueArr = v.ValueLabels.Select(x => x.Value).Where(x => values.Contains(x)).Select(x => x.ToString()).ToArray();
                var dict = PercCrossTab(v, crossByVar, filters, thoseResponding);
                var ndict = new Dictionary<string, DataPoint>();
                foreach (string key in dict.Keys)
                {
                    if (excludedCrossVarValues != null && excludedCrossVarValues.Contains(key))
                        continue;
                    var value = dict[key].Keys.Where(x => valueArr.Contains(x)).Sum(x => dict[key][x].Value);
                    var dp = new DataPoint {Value = value};
                    // A label is set only when a single code is chosen; with several codes the
                    // cell has no label.
                    if (values.Length == 1)
                    {
                        var vl = v.ValueLabels.FirstOrDefault(x => x.Value == values[0]);
                        if (vl != null)
                            dp.Label = vl.Label;
                    }
                    ndict.Add(key, dp);
                }
                // The first variable builds the table with its cross values as banners; later
                // variables are appended as rows, and banners are created for cross values not
                // seen before.
                var stub = new Stub {Id = v.Name, Name = v.Label, Color = v.Color};
                if (table == null)
                    table = DictToTableKeyAsBanner(ndict, stub);
                else
                    AddStubToTable(table, ndict, stub);
            }
            return table ?? new Table();
        }

        /// <summary>
        /// Builds a one-row table: the given stub is the only row, and each key becomes a banner
        /// named by its point's Label, holding that point as its only value.
        /// </summary>
        public Table DictToTableKeyAsBanner(Dictionary<string, DataPoint> dict, Stub stub)
        {
            var table = new Table();
            table.Stubs.Add(stub);
            foreach (string key in dict.Keys)
            {
                var dp = dict[key];
                var banner = new Banner {Id = key, Name = dp.Label};
                banner.Values.Add(dict[key]);
                table.Banners.Add(banner);
            }
            return table ?? new Table();
        }

        /// <summary>
        /// Builds a one-banner table: each kept key becomes a stub named by its point's Label, and
        /// the point is appended to the banner, so Values[i] lines up with Stubs[i]. A key is
        /// skipped when it is listed in excludedkeys or, with suppressZeroValues, when its Value is
        /// exactly 0. Any values already in the passed banner would sit ahead of the new ones and
        /// shift that alignment.
        /// </summary>
        public Table DictToTableKeyAsStub(Dictionary<string, DataPoint> dict, Banner banner, string[] excludedkeys = null, bool suppressZeroValues = true)
        {
            var table = new Table();
            table.Banners.Add(banner);
            foreach (string key in dict.Keys)
            {
                if (excludedkeys != null && excludedkeys.Contains(key))
                    continue;
                if (suppressZeroValues)
                {
                    if (dict[key].Value == 0)
                    {
                        
                        continue;
                    }
                }
                var dp = dict[key];
                table.Stubs.Add(new Stub {Id = key, Name = dp.Label});
                table.Banners[0].Values.Add(dp);
            }
            return table ?? new Table();
        }

        /// <summary>
        /// Appends a banner while keeping every banner's Values aligned with Stubs. Keys not yet
        /// present as stubs become new rows, and each existing banner gets an empty DataPoint for
        /// each new row. The new banner then gets one value per stub, in stub order. For example,
        /// stubs "1" and "2" with dict "2":5 and "3":7 add stub "3", pad the older banners, and
        /// give the new banner [empty, 5, 7].
        /// </summary>
        public Table AddBannerToTable(Table table, Dictionary<string, DataPoint> dict, Banner banner, string[] excludedKeys = null, bool suppressZeroValues = true)
        {
            foreach (string key in dict.Keys)
            {
                var dp = dict[key];
                var stub = table.Stubs.FirstOrDefault(x => x.Id == key);
                if (stub == null)
                {
                    // Exclusion and zero suppression apply only to keys that would create a row; a
                    // key already present as a stub always fills its cell.
                    if (excludedKeys != null && excludedKeys.Any(x => key == x))
                        continue;
                    if (suppressZeroValues)
                    {
                        if (dict[key].Value == 0)
                            continue;
                    }
                    table.Stubs.Add(new Stub {Id = key, Name = dp.Label});
                    // Padding runs before the new banner joins the table, so the new banner gets
                    // its values only from the loop below.
                    table.Banners.ForEach(b =>
                    {
                        b.Values.Add(new DataPoint());
                    });
                }
            }
            table.Stubs.ForEach(stub =>
            {
                var key = dict.Keys.FirstOrDefault(x => x == stub.Id);
                // A stub with no entry in dict gets an empty DataPoint, so the new banner's count
                // always equals the stub count.
                var dp = key != null ? dict[key] : new DataPoint();
                banner.Values.Add(dp);
            });
            table.Banners.Add(banner);
            return table ?? new Table();
        }


        /// <summary>
        /// Adds a stub row, creating banners for unknown keys with one empty value for each
        /// earlier stub. A banner without a value for the row gets an empty DataPoint.
        /// </summary>
        public Table AddStubToTable(Table table, Dictionary<string, DataPoint> dict, Stub stub)
        {
            // The stub is appended before the banner loop, which is why the padding below skips it
            // by reference.
            table.Stubs.Add(stub);
            foreach (string key in dict.Keys)
            {
                var banner = table.Banners.FirstOrDefault(x => x.Id == key);
                if (banner == null)
                {
                    banner = new Banner {Id = key, Name = key};
                    table.Banners.Add(banner);
                    table.Stubs.Where(s => s != stub).ToList().ForEach(s =>
                    {
                        banner.Values.Add(new DataPoint());
                    });
                }
            }
            // Every banner, old or newly created, receives exactly one value for this row, which
            // keeps Values aligned with Stubs.
            table.Banners.ForEach(banner =>
            {
                var key = dict.Keys.FirstOrDefault(x => x == banner.Id);
                banner.Values.Add(key != null ? dict[key] : new DataPoint());
            });
            return table ?? new Table();
        }

        /// <summary>
        /// Removes, in place, every banner with no value greater than 0, so banners holding only
        /// zero, negative or empty points are removed. Stubs are left untouched.
        /// </summary>
        public void RemoveZeroValueBanners(Table table)
        {
            for (int i = 0; i < table.Banners.Count; i++)
            {
                var banner = table.Banners[i];
                if (!banner.Values.Any(x => x.Value > 0))
                {
                    // Stepping i back after RemoveAt keeps the banner that slid into position i
                    // from being skipped.
                    table.Banners.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Removes, in place, each row for which no banner holds a value greater than 0, deleting
        /// that position from every banner as well. It relies on each banner having a value for
        /// every stub index. With no banners, Any is false for every row, so every stub is removed.
        /// </summary>
        public void RemoveZeroValueStubs(Table table)
        {
            for (int i = 0; i < table.Stubs.Count; i++)
            {
                if (!table.Banners.Any(x => x.Values[i].Value > 0))
                {
                    table.Banners.ForEach(banner =>
                    {
                        banner.Values.RemoveAt(i);
                    });
                    table.Stubs.RemoveAt(i);
                    // Stepping i back keeps the next row, now at position i, from being skipped.
                    i--;
                }
            }
        }

        /// <summary>
        /// Merges the rows whose trimmed names appear in stubNames, matched through
        /// ContainsIgnoreCase, into the first such row by adding their values per banner, then
        /// removes the others. The name defaults to the trimmed stubNames joined with "/ ", for
        /// example "Yes/ Maybe". With fewer than two matching rows nothing changes, and an empty
        /// stubNames with no newStubName makes Aggregate throw InvalidOperationException.
        /// </summary>
        public void MergeStubsByName(Table table, List<string> stubNames, string newStubName = null)
        {
            stubNames = stubNames.Select(x => x.Trim()).ToList();
            if (newStubName == null)
                newStubName = stubNames.Aggregate((x, y) => x + "/ " + y);
            var stubIndices = new List<int>();
            for (int i = 0; i < table.Stubs.Count; i++)
                if (stubNames.ContainsIgnoreCase(table.Stubs[i].Name.Trim()))
                    stubIndices.Add(i);
            if (stubIndices.Count <= 1)
                return;
            var originalIndex = stubIndices[0];
            table.Stubs[originalIndex].Name = newStubName;
            stubIndices.RemoveAt(0);
            // Index is overwritten on every stub and value with its current position, so RemoveAll
            // can find the merged rows by their old positions. For example, merging A and C out of
            // rows A, B, C adds C's values into position 0, then removes the stub and the values
            // with Index 2.
            for (int i = 0; i < table.Stubs.Count; i++)
                table.Stubs[i].Index = i;
            for (int i = 0; i < table.Banners.Count; i++)
            {
                for (int j = 0; j < table.Banners[i].Values.Count; j++)
                    table.Banners[i].Values[j].Index = j;
                foreach (int x in stubIndices)
                    table.Banners[i].Values[originalIndex].Value += table.Banners[i].Values[x].Value;
                 table.Banners[i].Values.RemoveAll(x => stubIndices.Contains(x.Index));
            }
            table.Stubs.RemoveAll(x => stubIndices.Contains(x.Index));
        }

        /// <summary>
        /// Computes value as a percentage of total, rounded to two places with midpoints away from
        /// zero; a total of 0 gives 0 instead of a division by zero. For example, 1 of 3 gives
        /// 33.33 and 1 of 8 gives 12.5.
        /// </summary>
        public double GetPercent(double value, double total)
        {
            double perc = 0;
            if (total == 0) return 0;
            if(value != 0) perc = Math.Round((float)value / total *100, 2, MidpointRounding.AwayFromZero);
            return perc;
        }
    }
}
