using System;
using System.Data;
using Aldabex.Helpers;
using Aspose.Cells;

namespace Aldabex.PollStudio.Helpers
{
    /// <summary>
    /// Sheets to DataTables and back, and the Aspose licence.
    /// </summary>
    public static class AsposeUtil
    {
        /// <summary>
        /// Without a licence Aspose works in its evaluation mode, so a refused licence does not
        /// stop the work.
        /// </summary>
        public static void SetAsposeLic()
        {
            SetLicense("Aspose.Cells.lic");
        }

        public static void SetAsposeLicnew()
        {
            SetLicense("Aspose.Total.lic");
        }

        private static void SetLicense(string licenseName)
        {
            try
            {
                new License().SetLicense(licenseName);
            }
            catch (Exception)
            {
                // Refused: the work goes on in Aspose's evaluation mode.
            }
        }

        public static DataTable GetDataTableFromExcel(Workbook wb)
        {
            return GetDataTableFromExcel(wb, 0, true);
        }

        public static DataTable GetDataTableFromExcel(string path, string sheetName)
        {
            return GetDataTableFromExcel(path, sheetName, true);
        }

        public static DataTable GetDataTableFromExcel(string path, string sheetName, bool firstRowIsHeader)
        {
            using (var wb = new Workbook(path))
            {
                return ToDataTable(wb.Worksheets[sheetName].Cells, firstRowIsHeader);
            }
        }

        public static DataTable GetDataTableFromExcel(Workbook wb, int sheetIndex, bool firstRowIsHeader)
        {
            return ToDataTable(wb.Worksheets[sheetIndex].Cells, firstRowIsHeader);
        }

        /// <summary>
        /// With firstRowIsHeader the first row names the columns; empty cells give DBNull.
        /// </summary>
        private static DataTable ToDataTable(Cells cells, bool firstRowIsHeader)
        {
            var dt = new DataTable();
            for (int j = 0; j <= cells.MaxDataColumn; j++)
                dt.Columns.Add(firstRowIsHeader ? cells[0, j].StringValue : null);
            for (int i = firstRowIsHeader ? 1 : 0; i <= cells.MaxDataRow; i++)
            {
                var row = dt.NewRow();
                for (int j = 0; j <= cells.MaxDataColumn; j++)
                {
                    var value = cells[i, j].StringValue;
                    row[j] = value == "" ? (object)DBNull.Value : value;
                }
                dt.Rows.Add(row);
            }
            return dt;
        }

        /// <summary>
        /// The column names in the first row, then one row per data row.
        /// </summary>
        public static Workbook GetExcelFromDataTable(DataTable dt)
        {
            var wb = new Workbook();
            var cells = wb.Worksheets[0].Cells;
            for (int j = 0; j < dt.Columns.Count; j++)
                cells[0, j].PutValue(dt.Columns[j].ColumnName);
            for (int i = 0; i < dt.Rows.Count; i++)
                for (int j = 0; j < dt.Columns.Count; j++)
                    cells[i + 1, j].PutValue(dt.Rows[i][j].DBNullToNull());
            return wb;
        }
    }
}
