/*
 * Exports survey response documents to SPSS .sav files and Excel workbooks, and also flattens them
 * into per-variable value records. DownloadSpss reads the survey's non-deleted variable labels and
 * turns each one into an SPSS variable. It fills a grid with one row per document and one column
 * per variable, converting system date and time fields by the survey's timezone offset, and writes
 * the grid to a timestamped file whose folder depends on the survey code. DownloadLabeledExcel
 * calls DownloadSpss, reopens that file through the static reader helpers to recover names, value
 * labels and rows, and copies them into a workbook. GetFilteredData builds one record per variable
 * and document without writing any file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Aldabex.Helpers;
using log4net;
using MongoDB.Driver;
using SpssLib.DataReader;
using SpssLib.SpssDataset;
using System.IO;
using Aldabex.PollStudio.Models;
using Aldabex.PollStudio.Helpers;
using Aspose.Cells;
using MongoDB.Bson;

namespace Aldabex.PollStudio.DAL
{
    /// <summary>
    /// Survey-scoped exporter; SurveyCode and the user come from the base class and select the
    /// survey whose labels and details are loaded.
    /// </summary>
    public class SpssDAL : DataDAL
    {
        public SpssDAL(string surveyCode, AuthUser user = null) : base(surveyCode, user)
        {
        }

        /// <summary>
        /// Returns a new, empty list on every call.
        /// </summary>
        public static List<Variable> AddComputedVariables()
        {
            List<Variable> computedVariables = new List<Variable>();
            return computedVariables;
        }

        /// <summary>
        /// Leaves the document unchanged.
        /// </summary>
        public static void FillComputedVariables(BsonDocument doc)
        {
        }

        /// <summary>
        /// Builds the .sav file for the given documents and returns only its file name, not its
        /// full path; callers rebuild the directory with the same survey-code rules used below. The
        /// type argument only becomes part of the file name, so null gives a name like "code-.sav"
        /// before the timestamp is appended.
        /// </summary>
        public string DownloadSpss(List<BsonDocument> data, string type = null)
        {
            Models.Survey s = new SurveyDAL().GetDetails(SurveyCode, null);
            // A survey with no stored offset is treated as having an offset of 5.5 hours; the
            // value is added as hours to UTC times below.
            double tzoffset = (s.TimezoneOffset == null) ? (5.5) : (double)s.TimezoneOffset;

            // Variable order here fixes the column order of the grid and of the SPSS variables,
            // which must stay aligned.
            List<VariableLabel> variableLabels = new VariableLabelDAL(SurveyCode).GetQueryable().Where(x=>x.Deleted!=true).ToList();
            if (SurveyCode == "lorronexproject")
            {
                // For this one survey code, every QTier variable gets this fixed four-value label
                // set, replacing whatever labels were loaded.
                List<ValueLabel> tierLabels = new List<ValueLabel>()
                {
                    new ValueLabel() { Label = "Metro", Order = 1, Value = 1 },
                    new ValueLabel() { Label = "Urban", Order = 2, Value = 2 },
                    new ValueLabel() { Label = "Semi Urban", Order = 3, Value = 3 },
                    new ValueLabel() { Label = "Rural", Order = 4, Value = 4 }
                };
                foreach (VariableLabel tierVariable in variableLabels.Where(v => v.Name == "QTier"))
                {
                    tierVariable.ValueLabels = tierLabels;
                }
            }

            // The grid is indexed [document][variable]; it is allocated up front because it is
            // filled column by column, one variable at a time.
            object[][] list = new object[data.Count][];
            for (int i = 0; i < data.Count; i++) list[i] = new object[variableLabels.Count];
            List<Variable> variables = new List<Variable>();

            int j = 0;
            foreach (VariableLabel varLab in variableLabels)
            {
                Variable variable = new Variable(varLab.Name);
                try
                {
                    string SpssLabel = (!string.IsNullOrEmpty(varLab.SpssLabel)) ? varLab.SpssLabel : varLab.Label;
                    // The SPSS label falls back from SpssLabel to Label and then to the variable
                    // name. Each lazily matched [%...%] span is replaced with underscores, so
                    // "Rate [%brand%] now" becomes "Rate ___________ now"; a match running past
                    // half a second throws a timeout exception.
                    if (!string.IsNullOrEmpty(SpssLabel))
                    {
                        //remove custom settings parameters from end labels.
                        var temp = System.Text.RegularExpressions.Regex.Replace(SpssLabel, @"\[%.*?%\]", "___________", System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromSeconds(0.5));
                        variable.Label = temp;
                    }
                    else variable.Label = variable.Name;

                    if (varLab.Type == VariableTypeConst.NUMERIC)
                    {
                        SetPropVariable(variable, DataType.Numeric);
                    }
                    else
                    {
                        SetPropVariable(variable, DataType.Text);
                        // A stored Width overrides the 500 set in SetPropVariable.
                        variable.TextWidth = (varLab.Width != null) ? (int)varLab.Width : 500;
                    }

                    // Adding two value labels with the same numeric value throws from the
                    // dictionary, and the catch below rethrows it, ending the export.
                    if (varLab.ValueLabels != null)
                    {
                        foreach (ValueLabel vl in varLab.ValueLabels)
                            variable.ValueLabels.Add(Convert.ToDouble(vl.Value), vl.Label);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }

                variables.Add(variable);

                int i = 0;
                // The row index i walks the documents in the same order the grid rows were
                // allocated.
                foreach (BsonDocument doc in data)
                {
                    // A field missing from the document yields null, which leaves the cell null in
                    // SPSS.
                    var value = doc.GetValueOrNull(varLab.Name);

                    // The start and end date/time columns ignore their own fields and read the
                    // device timestamps instead; if the device field is absent, TryGetValue leaves
                    // the value null.
                    if (varLab.Name == "sys_start_date" || varLab.Name == "sys_start_time")
                    {
                        doc.TryGetValue("sys_start_device", out BsonValue tempStart);
                        value = tempStart;
                    }

                    if (varLab.Name == "sys_end_date" || varLab.Name == "sys_end_time")
                    {
                        doc.TryGetValue("sys_end_device", out BsonValue tempEnd);
                        value = tempEnd;
                    }

                    if (varLab.Name == "sys_elapsed_time")
                    {
                        doc.TryGetValue("sys_start_device", out BsonValue tempStart);
                        doc.TryGetValue("sys_end_device", out BsonValue tempEnd);

                        // Both timestamps must be present. Example: a start of 10:00:00 and an end
                        // of 11:02:05 give "0D:1H:2M:5S". A timestamp that fails to parse counts
                        // as DateTime.MinValue.
                        if(tempStart!=null && tempEnd != null)
                        {
                            DateTime.TryParse(tempStart.ToString(), out DateTime StartDT);
                            DateTime.TryParse(tempEnd.ToString(), out DateTime EndDT);
                            TimeSpan diff = EndDT - StartDT;
                            value = diff.Days + "D:" + diff.Hours + "H:" + diff.Minutes + "M:" + diff.Seconds+"S";
                        }
                    }

                    if (value == null)
                    {
                        list[i][j] = null;
                    }
                    else
                    {
                        // Every non-null value is stored as a string, including numeric variables.
                        list[i][j] = value.ToString();

                        if ((varLab.Name == "sys_end_date" || varLab.Name == "sys_start_date"))
                        {
                            // ToUniversalTime treats an unspecified kind as local time, and the
                            // offset is then added. For example, a UTC time of 20:00 with offset
                            // 5.5 becomes 01:30, so the printed date moves to the next day.
                            DateTime convertTime = Convert.ToDateTime(list[i][j]);
                            convertTime = convertTime.ToUniversalTime();
                            convertTime = convertTime.AddHours(tzoffset);
                            list[i][j] = convertTime.ToString("dd-MM-yyyy");
                        }
                        else if(varLab.Name == "sys_start_time" || varLab.Name == "sys_end_time")
                        {
                            // Same conversion as the date columns, but printed as a 12-hour time
                            // with AM/PM.
                            DateTime convertTime = Convert.ToDateTime(list[i][j]);
                            convertTime = convertTime.ToUniversalTime();
                            convertTime = convertTime.AddHours(tzoffset);
                            list[i][j] = convertTime.ToString("hh:mm:ss tt");
                        }
                        else if (varLab.Type == VariableTypeConst.DATE && varLab.Name.StartsWith("sys_"))
                        {
                            // Any other system DATE variable gets the combined date and time
                            // format; non-system dates keep their raw string.
                            DateTime convertTime = Convert.ToDateTime(list[i][j]);
                            convertTime = convertTime.ToUniversalTime();
                            convertTime = convertTime.AddHours(tzoffset);
                            list[i][j] = convertTime.ToString("dd/MM/yyyy hh:mm:ss tt");
                        }
                    }               
                    i++;
                }
                j++;
            }

            SpssLib.DataReader.SpssOptions options = new SpssLib.DataReader.SpssOptions();
            // AppendTimeStamp keeps repeated exports from reusing a name, and FileMode.Create
            // below overwrites any file with the same path.
            var spssFilePath = FileUtil.AppendTimeStamp(SurveyCode + "-" + type + ".sav");

            var path = "";
            // Three survey-code families write to fixed folders and all others go to the temp
            // folder; DownloadLabeledExcel repeats this choice and must stay in step with it.
            if (SurveyCode.Contains("lorronexproject"))
                path = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Offline Survey Data", spssFilePath);
            else if (SurveyCode.Contains("lorronexonline"))
                path = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Online Survey Data", spssFilePath);
            else if (SurveyCode.Contains("lorronexqr"))
                path = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//QR Survey Data", spssFilePath);
            else
                path = FileUtil.JoinPaths(FileUtil.BaseDir, DirConst.TEMP, spssFilePath);



            using (FileStream spssFileStream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                using (SpssWriter writer = new SpssWriter(spssFileStream, variables, options))
                {
                    // Each grid row is written as one record, in the order of the variables list.
                    foreach (var l in list)
                    {
                        writer.WriteRecord(l);
                    }
                    writer.EndFile();
                }
            }

            // Only the name is returned; the full path has to be rebuilt by the caller.
            return spssFilePath;
        }

        /// <summary>
        /// Returns a flat list of FreqData with one entry per variable and document, grouped by
        /// variable: all documents for the first variable, then all for the second. Two variables
        /// and three documents give six entries. The grid and the type argument only feed this
        /// list.
        /// </summary>
        public object GetFilteredData(List<BsonDocument> data, string type = null)
        {
            Models.Survey s = new SurveyDAL().GetDetails(SurveyCode, null);
            List<FreqData> freq = new List<FreqData>();

            // Same default of 5.5 hours as DownloadSpss.
            double tzoffset = (s.TimezoneOffset == null) ? (5.5) : (double)s.TimezoneOffset;

            List<VariableLabel> variableLabels = new VariableLabelDAL(SurveyCode).GetList();
            object[][] list = new object[data.Count][];
            for (int i = 0; i < data.Count; i++) list[i] = new object[variableLabels.Count];
            List<Variable> variables = new List<Variable>();

            int j = 0;
            foreach (VariableLabel varLab in variableLabels)
            {
                int i = 0;
                foreach (BsonDocument doc in data)
                {
                    FreqData f = new FreqData();

                    var value = doc.GetValueOrNull(varLab.Name);

                    if (value == null)
                    {
                        list[i][j] = null;
                    }
                    else
                    {
                        list[i][j] = value.ToString();
                        // Only system DATE variables are converted and reformatted here; the
                        // device-field substitutions and elapsed time of DownloadSpss are not
                        // applied.
                        if (varLab.Type == VariableTypeConst.DATE && varLab.Name.StartsWith("sys_"))
                        {
                            DateTime convertTime = Convert.ToDateTime(list[i][j]);
                            convertTime = convertTime.ToUniversalTime();
                            convertTime = convertTime.AddHours(tzoffset);
                            list[i][j] = convertTime.ToString("dd/MM/yyyy hh:mm:ss tt");
                        }
                    }

                    if (varLab.ValueLabels != null && varLab.ValueLabels.Count > 0 && list[i][j] != null)
                    {
                        // The stored string is compared as an integer, so "2" matches a label
                        // whose Value is 2. A value that does not parse as an integer, such as a
                        // formatted date, makes Convert.ToInt32 throw and ends the method.
                        var valueLabel = varLab.ValueLabels.Where(x => x.Value == Convert.ToInt32(list[i][j])).FirstOrDefault();
                        if (valueLabel != null)
                        {
                            f.Label = valueLabel.Label;
                        }
                    }

                    f.Name = varLab.Name;
                    f.Text = varLab.Label;
                    // Label stays unset when no value label matches; Value holds the possibly
                    // reformatted string.
                    f.Value = (list[i][j] != null) ? list[i][j].ToString() : null;
                    freq.Add(f);
                    i++;
                }
                j++;
            }

            return freq;
        }

        /// <summary>
        /// Applies SpssLib formats: text becomes A60 with a text width of 500, and numeric becomes
        /// width 10 with F8.0 formats and no missing values. Any other DataType leaves the variable
        /// unchanged.
        /// </summary>
        public void SetPropVariable(Variable variable, DataType type)
        {
            if (type == DataType.Text)
            {
                variable.Type = DataType.Text;
                variable.PrintFormat = new OutputFormat(FormatType.A, 60, 0);
                variable.WriteFormat = new OutputFormat(FormatType.A, 60, 0);
                variable.TextWidth = 500;
            }
            else if (type == DataType.Numeric)
            {
                variable.Type = DataType.Numeric;
                variable.Width = 10;
                variable.MissingValueType = MissingValueType.NoMissingValues;

                variable.PrintFormat = new OutputFormat(FormatType.F, 8, 0);
                variable.WriteFormat = new OutputFormat(FormatType.F, 8, 0);

                // Numeric variables get a fresh dictionary here, which DownloadSpss then fills
                // with value labels.
                variable.ValueLabels = new Dictionary<double, string>();
            }
        }

        /// <summary>
        /// Writes an Excel copy of the export by first producing the .sav file and then reading it
        /// back. When value is false, cells show value labels and the name contains
        /// "ValueLabelData". When true, cells keep raw codes and the name matches the .sav file
        /// apart from the extension. Returns the workbook's file name only.
        /// </summary>
        public string DownloadLabeledExcel(List<BsonDocument> data, string type = null, bool value = false)
        {
            string excelFile = FileUtil.AppendTimeStamp(SurveyCode + "-ValueLabelData-" + type + ".xlsx");
            if (value)
                excelFile = FileUtil.AppendTimeStamp(SurveyCode + "-" + type + ".xlsx");

            // The .sav file must exist before the readers below open it, so this call comes first.
            string spssFile = DownloadSpss(data, type);
            string docPath = "", wdataPath="";
            // Same folder choice as DownloadSpss, so the .sav file is found where it was written
            // and the workbook is saved beside it.
            if(SurveyCode.Contains("lorronexproject"))
            {
                docPath = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Offline Survey Data", spssFile);
                wdataPath = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Offline Survey Data", excelFile);
            }
            else if (SurveyCode.Contains("lorronexonline"))
            {
                docPath = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Online Survey Data", spssFile);
                wdataPath = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//Online Survey Data", excelFile);
            }
            else if (SurveyCode.Contains("lorronexqr"))
            {
                docPath = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//QR Survey Data", spssFile);
                wdataPath = FileUtil.JoinPaths("D://Raw Survey Data//Raw Data//QR Survey Data", excelFile);
            }
            else
            {
                docPath = FileUtil.JoinPaths(FileUtil.BaseDir , DirConst.TEMP, spssFile);
                wdataPath = FileUtil.JoinPaths(FileUtil.BaseDir,DirConst.TEMP, excelFile);
            }

            // These three readers each reopen the same .sav file; names and rows come back in the
            // variable order used when writing.
            List<string> variableLabels = GetVariableLabelsFromSpss(docPath);
            Dictionary<string, Dictionary<double, string>> variableValueLabels = GetVariableValueLabelsFromSpss(docPath);
            List<string[]> listData = new List<string[]>();
            if (value)
                listData = GetDataFromSpssValuesOnly(docPath, variableValueLabels);
            else
            {
                listData = GetDataFromSpss(docPath, variableValueLabels);
            }

            // The Aspose license is applied before the Workbook is created.
            AsposeUtil.SetAsposeLicnew();

            string pathFull;
            // With a template, data begins at worksheet row 4 (startRowCount + 1), below the
            // template's rows; without one, startRowCount becomes 0, the header sits on row 0 and
            // data starts at row 1.
            int startRowCount = 3;
            Workbook workbook = new Workbook();
            // Any code containing "lorronex" starts from its project template and writes below the
            // template rows instead of writing a header row.
            if(SurveyCode.Contains("lorronex"))
            {
                // The template is an .xlsx named after the survey code inside the project
                // directory; its first sheet is filled.
                pathFull = FileUtil.GetProjectDir(SurveyCode) + "\\" + SurveyCode + ".xlsx";
                workbook = new Workbook(pathFull);          
            }

            Worksheet worksheet = workbook.Worksheets[0];

            if (!SurveyCode.Contains("lorronex"))
            {
                startRowCount = 0;
                for (int i = 0; i < variableLabels.Count; i++)
                {
                    worksheet.Cells[0, i].PutValue(variableLabels[i]);
                }
            }
            
            for (int i = 0; i < listData.Count; i++)
            {
                for (int j = 0; j < listData[i].Length; j++)
                {
                    try
                    {
                        // Cells that parse as integers are stored as numbers, so "3" becomes 3.
                        // Text such as "Urban", an empty string or a decimal like "3.5" throws and
                        // falls back to the string itself.
                        worksheet.Cells[startRowCount+1, j].PutValue(Convert.ToInt32(listData[i][j]));
                    }
                    catch
                    {
                        worksheet.Cells[startRowCount+1, j].PutValue(listData[i][j]);
                    }
                }
                // Moves to the next worksheet row for each data row.
                startRowCount++;
            }
            // Saved beside the .sav file, which remains on disk.
            workbook.Save(wdataPath);

            return excelFile;
        }

        /// <summary>
        /// Returns variable names, not labels, in file order; DownloadLabeledExcel uses them as the
        /// header row.
        /// </summary>
        static List<string> GetVariableLabelsFromSpss(string filePath)
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            List<string> variableLabels = new List<string>();
            using (SpssReader reader = new SpssReader(fileStream))
            {
                foreach (Variable variable in reader.Variables)
                {
                    variableLabels.Add(variable.Name);
                }
            }
            return variableLabels;
        }

        /// <summary>
        /// Maps each variable name to a copy of its value labels, keyed by numeric code. Variables
        /// without labels map to an empty dictionary.
        /// </summary>
        static Dictionary<string, Dictionary<double, string>> GetVariableValueLabelsFromSpss(string filePath)
        {
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            Dictionary<string, Dictionary<double, string>> variableValueLabels = new Dictionary<string, Dictionary<double, string>>();
            using (SpssReader reader = new SpssReader(fileStream))
            {
                foreach (Variable variable in reader.Variables)
                {
                    Dictionary<double, string> valueLabels = new Dictionary<double, string>();
                    foreach (KeyValuePair<double, string> keyValuePair in variable.ValueLabels)
                    {
                        valueLabels.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                    variableValueLabels.Add(variable.Name, valueLabels);
                }
            }
            return variableValueLabels;
        }

        /// <summary>
        /// Reads every record as strings, replacing each labeled value with its label. Start and
        /// end time variables always keep their raw text.
        /// </summary>
        static List<string[]> GetDataFromSpss(string filePath, Dictionary<string, Dictionary<double, string>> variableValueLabels)
        {
            List<string[]> data = new List<string[]>(); //list of rows. Rows are string array, whereas each string is a value.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (SpssReader reader = new SpssReader(fileStream))
                {
                    foreach (Record record in reader.Records)
                    {
                        string[] row = new string[reader.Variables.Count]; //each spss variable represents a column
                        //looping on spss varibales i.e columns
                        for (int i = 0; i < reader.Variables.Count; i++)
                        {
                            Variable variable = reader.Variables.ElementAt(i);
                            object value = record.GetValue(variable);
                            //set the value label if any
                            if (variable.Name == "sys_start_time" || variable.Name == "sys_end_time")
                                row[i] = value?.ToString() ?? "";
                            else if (variable.ValueLabels.Count > 0 && value!=null)
                            {
                                //throw an exception incase the value is empty. On reading from normal csv, value shows as empty. In single data, value is not there. In lorronex, placing an empty label instead.
                                try
                                {
                                    // A code with no label throws KeyNotFoundException, and a
                                    // non-double value throws on the cast; both leave an empty
                                    // cell.
                                    row[i] = variableValueLabels[variable.Name][(double)value];
                                }
                                catch
                                {
                                    row[i] = "";
                                }
                            }
                            else
                                row[i] = value?.ToString() ?? "";
                        }
                        data.Add(row);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Same traversal as GetDataFromSpss, but cells keep raw codes instead of labels.
        /// </summary>
        static List<string[]> GetDataFromSpssValuesOnly(string filePath, Dictionary<string, Dictionary<double, string>> variableValueLabels)
        {
            List<string[]> data = new List<string[]>(); //list of rows. Rows are string array, whereas each string is a value.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                using (SpssReader reader = new SpssReader(fileStream))
                {
                    foreach (Record record in reader.Records)
                    {
                        string[] row = new string[reader.Variables.Count]; //each spss variable represents a column
                        //looping on spss varibales i.e columns
                        for (int i = 0; i < reader.Variables.Count; i++)
                        {
                            Variable variable = reader.Variables.ElementAt(i);
                            object value = record.GetValue(variable);
                            //set the value label if any
                            if (variable.Name == "sys_start_time" || variable.Name == "sys_end_time")
                                row[i] = value?.ToString() ?? "";
                            else if (variable.ValueLabels.Count > 0 && value != null)
                            {
                                //throw an exception incase the value is empty. On reading from normal csv, value shows as empty. In single data, value is not there. In lorronex, placing an empty label instead.
                                try
                                {
                                    // The label lookup only acts as a check. If it succeeds, the
                                    // raw code overwrites the label on the next line; a code with
                                    // no label throws and leaves an empty cell.
                                    row[i] = variableValueLabels[variable.Name][(double)value];
                                    row[i] = value?.ToString() ?? "";
                                }
                                catch
                                {
                                    row[i] = "";
                                }
                            }
                            else
                                row[i] = value?.ToString() ?? "";
                        }
                        data.Add(row);
                    }
                }
            }
            return data;
        }
    }
}
