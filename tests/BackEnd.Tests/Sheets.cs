/*
 * Helps tests round-trip spreadsheets with ClosedXML. Write builds a one-sheet workbook under
 * TestDb.BaseDir and returns its path, and Base64 turns a file into an upload-style data URL. Read
 * and Column turn a workbook back into text for assertions.
 */
using System;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace BackEnd.Tests
{
    /// <summary>
    /// Makes the small .xlsx inputs of the tests and reads outputs back, as text per cell.
    /// </summary>
    public static class Sheets
    {
        public static string Write(string sheetName, params object[][] rows)
        {
            // A new GUID per file lets tests write workbooks side by side without clashing.
            var path = Path.Combine(TestDb.BaseDir, Guid.NewGuid().ToString("N") + ".xlsx");
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet(sheetName);
                // rows[i][j] lands in 1-based cell (i+1, j+1), so rows[0][0] is A1.
                for (int i = 0; i < rows.Length; i++)
                    for (int j = 0; j < rows[i].Length; j++)
                        ws.Cell(i + 1, j + 1).Value = XLCellValue.FromObject(rows[i][j]);
                wb.SaveAs(path);
            }
            return path;
        }

        public static string Base64(string path)
        {
            return "data:application/vnd.openxmlformats-officedocument.spreadsheetml.sheet;base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }

        public static string[][] Read(string path)
        {
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheet(1);
                // The grid spans to the last used row and column, so blank cells inside it read as
                // empty strings. Read needs a sheet with at least one used cell.
                int rows = ws.LastRowUsed().RowNumber(), columns = ws.LastColumnUsed().ColumnNumber();
                // GetFormattedString gives each cell's display text, so numbers come back
                // formatted as text.
                return Enumerable.Range(1, rows).Select(r => Enumerable.Range(1, columns).Select(c => ws.Cell(r, c).GetFormattedString()).ToArray()).ToArray();
            }
        }

        /// <summary>The cells of one column, found by its header in the first row.</summary>
        public static string[] Column(string[][] sheet, string header)
        {
            // A header not in the first row gives index -1, which throws when the rows are
            // indexed.
            int index = Array.IndexOf(sheet[0], header);
            return sheet.Skip(1).Select(x => x[index]).ToArray();
        }

        public static string Temp(string fileName)
        {
            // Only builds the path under TestDb.BaseDir's Temp folder; nothing is created here.
            return Path.Combine(TestDb.BaseDir, "Temp", fileName);
        }
    }
}
