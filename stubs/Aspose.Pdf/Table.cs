// Stand-in for Aspose.Pdf (a paid library that is not served here): the table members that
// AsposePdfUtil calls; rows and cells are kept in order.
using System.Collections.Generic;
using Aspose.Pdf.Text;

namespace Aspose.Pdf
{
    public class Cell
    {
        public string Text { get; private set; }

        public Cell(string text)
        {
            Text = text;
        }
    }

    public class Cells : List<Cell>
    {
        public Cell Add(string text)
        {
            // Only the text is kept; in Aspose.Pdf, Cells.Add(string) puts the text into the new
            // cell's paragraphs as a text fragment.
            var cell = new Cell(text);
            base.Add(cell);
            return cell;
        }
    }

    public class Row
    {
        public Cells Cells { get; } = new Cells();
        public Color BackgroundColor { get; set; }
        public TextState DefaultCellTextState { get; set; } = new TextState();
    }

    public class Rows : List<Row>
    {
        public new Row Add(Row row)
        {
            base.Add(row);
            return row;
        }

        public Row Add()
        {
            return Add(new Row());
        }
    }

    public class Table : BaseParagraph
    {
        public Rows Rows { get; } = new Rows();
        public BorderInfo Border { get; set; }
        public HorizontalAlignment Alignment { get; set; }
        public string ColumnWidths { get; set; }
        public TextState DefaultCellTextState { get; set; } = new TextState();
        public BorderInfo DefaultCellBorder { get; set; }
        public MarginInfo DefaultCellPadding { get; set; }
    }
}
