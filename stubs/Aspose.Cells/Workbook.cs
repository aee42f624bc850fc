// Stand-in for Aspose.Cells (a paid library that is not served here): only the members that the
// project calls. Reading and writing .xlsx is handed on to ClosedXML; rows and columns are
// zero-based, as Aspose.Cells counts them.
using System;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum SheetType { Worksheet }

    public enum BackgroundType { Solid }

    /// <summary>The licence of the paid library, which this stand-in never holds: every licence is refused.</summary>
    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("The Aspose.Cells stand-in holds no licence: " + licenseName + " is refused.");
        }
    }

    public class Workbook : IDisposable
    {
        private readonly XLWorkbook _workbook;

        /// <summary>A new workbook has one empty worksheet.</summary>
        public Workbook()
        {
            _workbook = new XLWorkbook();
            _workbook.AddWorksheet("Sheet1");
        }

        public Workbook(string path)
        {
            _workbook = new XLWorkbook(path);
        }

        public WorksheetCollection Worksheets { get { return new WorksheetCollection(_workbook); } }

        public Style CreateStyle()
        {
            return new Style();
        }

        public void Save(string path)
        {
            _workbook.SaveAs(path);
        }

        public void Dispose()
        {
            _workbook.Dispose();
        }
    }

    public class WorksheetCollection
    {
        private readonly XLWorkbook _workbook;

        internal WorksheetCollection(XLWorkbook workbook)
        {
            _workbook = workbook;
        }

        public Worksheet this[int index] { get { return new Worksheet(_workbook.Worksheet(index + 1)); } }

        public Worksheet this[string name] { get { return new Worksheet(_workbook.Worksheet(name)); } }

        public int Count { get { return _workbook.Worksheets.Count; } }

        public int Insert(int index, SheetType type)
        {
            int n = Count + 1;
            while (_workbook.Worksheets.Contains("Sheet" + n))
                n++;
            _workbook.AddWorksheet("Sheet" + n, index + 1);
            return index;
        }
    }

    public class Worksheet
    {
        private readonly IXLWorksheet _sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public Cells Cells { get { return new Cells(_sheet); } }

        public void AutoFitRows()
        {
            _sheet.RowsUsed().AdjustToContents();
        }
    }
}
