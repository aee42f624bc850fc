// Stand-in for Aspose.Cells (a paid library that is not served here): cells, rows, columns and
// styles over a ClosedXML worksheet; indexes are zero-based.
using System;
using System.Globalization;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class Cells
    {
        private readonly IXLWorksheet _sheet;

        internal Cells(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public Cell this[int row, int column] { get { return new Cell(_sheet.Cell(row + 1, column + 1)); } }

        /// <summary>The last row holding a value, or -1 on an empty sheet.</summary>
        public int MaxDataRow
        {
            get
            {
                var row = _sheet.LastRowUsed(XLCellsUsedOptions.Contents);
                return row == null ? -1 : row.RowNumber() - 1;
            }
        }

        /// <summary>The last column holding a value, or -1 on an empty sheet.</summary>
        public int MaxDataColumn
        {
            get
            {
                var column = _sheet.LastColumnUsed(XLCellsUsedOptions.Contents);
                return column == null ? -1 : column.ColumnNumber() - 1;
            }
        }

        public ColumnCollection Columns { get { return new ColumnCollection(this, _sheet); } }

        public RowCollection Rows { get { return new RowCollection(_sheet); } }

        public void ApplyRowStyle(int row, Style style, StyleFlag flag)
        {
            style.ApplyTo(_sheet.Row(row + 1).Style, flag);
        }
    }

    public class ColumnCollection
    {
        private readonly Cells _cells;
        private readonly IXLWorksheet _sheet;

        internal ColumnCollection(Cells cells, IXLWorksheet sheet)
        {
            _cells = cells;
            _sheet = sheet;
        }

        public Column this[int index] { get { return new Column(_sheet.Column(index + 1)); } }

        /// <summary>The columns in use.</summary>
        public int Count { get { return _cells.MaxDataColumn + 1; } }
    }

    public class Column
    {
        private readonly IXLColumn _column;

        internal Column(IXLColumn column)
        {
            _column = column;
        }

        public double Width
        {
            get { return _column.Width; }
            set { _column.Width = value; }
        }

        /// <summary>The column's own style: what is set on it applies to the column.</summary>
        public Style Style { get { return new Style(_column.Style); } }

        public void ApplyStyle(Style style, StyleFlag flag)
        {
            style.ApplyTo(_column.Style, flag);
        }
    }

    public class RowCollection
    {
        private readonly IXLWorksheet _sheet;

        internal RowCollection(IXLWorksheet sheet)
        {
            _sheet = sheet;
        }

        public Row this[int index] { get { return new Row(_sheet.Row(index + 1)); } }
    }

    public class Row
    {
        private readonly IXLRow _row;

        internal Row(IXLRow row)
        {
            _row = row;
        }

        /// <summary>The row's own style: what is set on it applies to the row.</summary>
        public Style Style { get { return new Style(_row.Style); } }
    }

    public class Cell
    {
        private readonly IXLCell _cell;

        internal Cell(IXLCell cell)
        {
            _cell = cell;
        }

        /// <summary>A double, string, bool or DateTime; null for an empty cell.</summary>
        public object Value
        {
            get
            {
                var value = _cell.Value;
                switch (value.Type)
                {
                    case XLDataType.Blank: return null;
                    case XLDataType.Number: return value.GetNumber();
                    case XLDataType.Boolean: return value.GetBoolean();
                    case XLDataType.DateTime: return value.GetDateTime();
                    default: return value.ToString(CultureInfo.CurrentCulture);
                }
            }
            set { PutValue(value); }
        }

        /// <summary>The value as the sheet shows it, "" for an empty cell.</summary>
        public string StringValue { get { return _cell.GetFormattedString(); } }

        public void PutValue(object value)
        {
            if (value == null)
                _cell.Value = Blank.Value;
            else if (value is string)
                _cell.Value = (string)value;
            else if (value is DateTime)
                _cell.Value = (DateTime)value;
            else if (value is bool)
                _cell.Value = (bool)value;
            else if (value is IConvertible && !(value is char))
                _cell.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else
                _cell.Value = value.ToString();
        }

        /// <summary>With isConverted, text that reads as a number is put as that number.</summary>
        public void PutValue(string value, bool isConverted)
        {
            double number;
            if (isConverted && double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                _cell.Value = number;
            else
                PutValue(value);
        }

        public void SetStyle(Style style)
        {
            style.ApplyTo(_cell.Style, null);
        }
    }
}
