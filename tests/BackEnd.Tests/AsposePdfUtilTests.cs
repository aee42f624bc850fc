/*
 * Checks the PDF helper's building blocks: styled text items, tables built from a DataTable,
 * images drawn straight into a page's content stream, and images added as paragraphs. Each test
 * builds its input in memory or in the temp directory. It then inspects the resulting Aspose.Pdf
 * objects directly instead of rendering or saving a document.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Aldabex.PollStudio.Helpers;
using Aspose.Pdf.Operators;
using Xunit;

namespace BackEnd.Tests
{
    public class AsposePdfUtilTests
    {
        /// <summary>
        /// Writes a blank 4x3 PNG to a new temp file, so the image tests read a real image file
        /// from disk.
        /// </summary>
        private static string MakePng()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using (var bitmap = new Bitmap(4, 3))
                bitmap.Save(path, ImageFormat.Png);
            return path;
        }

        [Fact]
        public void PdfParts_HoldWhatIsSet()
        {
            var item = AsposePdfUtil.AddItem("Name", "right", isBold: true, fontSize: 14);

            Assert.Equal(14, item.TextState.FontSize);
            Assert.Equal(Aspose.Pdf.Text.FontStyles.Bold, item.TextState.FontStyle);
            // The "right" alignment argument shows up as an XIndent of 100 on the item's position.
            Assert.Equal(100, item.Position.XIndent);
            Assert.True(item.IsInLineParagraph);
        }

        [Fact]
        public void AddTable_MarksRowsWhoseSecondAndThirdValuesDifferAndMovesTheFirstRowForATableType()
        {
            var dt = new DataTable();
            dt.Columns.Add("Question");
            dt.Columns.Add("Target");
            dt.Columns.Add("Achieved");
            dt.Rows.Add("Total", "10", "10");
            dt.Rows.Add("Q1", "5", "4");

            // With no table type, the header row holds the column names. The row whose second and
            // third values match (10 and 10) gets no background, while the row where they differ
            // (5 and 4) is painted red with white text.
            var plain = AsposePdfUtil.AddTable(dt);
            Assert.Equal(new[] { "Question", "Target", "Achieved" }, plain.Rows[0].Cells.Select(x => x.Text));
            Assert.Null(plain.Rows[1].BackgroundColor);
            Assert.Equal(Color.Red, plain.Rows[2].BackgroundColor.Value);
            Assert.Equal(Color.White, plain.Rows[2].DefaultCellTextState.ForegroundColor.Value);

            // Giving a table type moves the first data row ("Total") to the end, so the order
            // becomes header, Q1, Total, and that moved row is shown sky blue.
            var typed = AsposePdfUtil.AddTable(dt, "summary");
            Assert.Equal(new[] { "Question", "Q1", "Total" }, typed.Rows.Select(x => x.Cells[0].Text));
            Assert.Equal(Color.SkyBlue, typed.Rows[2].BackgroundColor.Value);
        }

        [Fact]
        public void AddImage_AddsTheImageAndItsOperatorsInOrder()
        {
            var png = MakePng();
            var page = new Aspose.Pdf.Page();

            AsposePdfUtil.AddImage(page, Path.GetDirectoryName(png) + "/", Path.GetFileName(png));

            Assert.Equal(1, page.Resources.Images.Count);
            // Drawing wraps the image in save and restore operators, so the matrix change applies
            // only to the image. The matrix scales it to 100x100 and places it at (100, 100).
            Assert.Equal(new[] { typeof(GSave), typeof(ConcatenateMatrix), typeof(Do), typeof(GRestore) }, page.Contents.Select(x => x.GetType()));
            Assert.Equal(new double[] { 100, 0, 0, 100, 100, 100 }, ((ConcatenateMatrix)page.Contents[1]).Matrix.Data);
            // Aspose resource collections start at 1, so Images[1] is the single image just added,
            // and the Do operator must name it.
            Assert.Equal(page.Resources.Images[1].Name, ((Do)page.Contents[2]).Name);
        }

        [Fact]
        public void AddImagesPdf_AddsAnImageOfHeight300AndNothingForAMissingFile()
        {
            var page = new Aspose.Pdf.Page();

            var png = MakePng();
            AsposePdfUtil.AddImagesPdf(page, png);
            // A path that does not exist adds no paragraph and does not throw, so exactly one
            // image remains on the page.
            AsposePdfUtil.AddImagesPdf(page, "/nonexistent/image.png");

            var image = Assert.IsType<Aspose.Pdf.Image>(Assert.Single(page.Paragraphs));
            Assert.Equal(300, image.FixHeight);
            // The stored image stream holds the file's bytes unchanged.
            var read = new MemoryStream();
            image.ImageStream.CopyTo(read);
            Assert.Equal(File.ReadAllBytes(png), read.ToArray());
        }
    }
}
