/*
 * Static helpers that build Aspose.Pdf objects for reports: text stamps and fragments, images
 * drawn into a rectangle or added as paragraphs, and tables filled from a DataTable. No state is
 * kept between calls, so callers place each result into their own Document or Page. AddTable runs
 * AddStyle first, so its tables all share one border, padding and width setup.
 */
using System.Linq;
using Aspose.Pdf;
using System.Drawing;
using System.IO;
using System;
using System.Data;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Helpers
{
    public class AsposePdfUtil
    {
        #region appending item(text) in a paragraph
        /// <summary>
        /// Sits 20 from the top and 25 from each side, aligned by hAlign; it shows only once a
        /// caller adds the stamp to a page.
        /// </summary>
        static public TextStamp AddHeader(string text, HorizontalAlignment hAlign = HorizontalAlignment.Right)
        {
            TextStamp stamp = new TextStamp(text);
            stamp.TopMargin = 20;
            stamp.LeftMargin = 25;
            stamp.RightMargin = 25;
            stamp.HorizontalAlignment = hAlign;
            stamp.VerticalAlignment = VerticalAlignment.Top;            
            return stamp;
        }
        /// <summary>
        /// Any position other than "right" leaves the fragment in normal flow; "right" pins it at
        /// (100, 600) and marks it inline. The font is always Times New Roman.
        /// </summary>
        static public Aspose.Pdf.Text.TextFragment AddItem(string text, string position = "left", bool isUnderline = false, int marginTop = 0, int marginLeft = 0, bool isBold = false, int fontSize = 12)
        {
            Aspose.Pdf.Text.TextFragment frag = new Aspose.Pdf.Text.TextFragment(text);
            frag.TextState.FontSize = fontSize;
            frag.Margin.Top = marginTop;
            frag.Margin.Left = marginLeft;
            frag.TextState.Font = Aspose.Pdf.Text.FontRepository.FindFont("TimesNewRoman");
            frag.TextState.Underline = isUnderline;
            if (position == "right")
            {
                frag.Position = new Aspose.Pdf.Text.Position(100, 600);
                frag.IsInLineParagraph = true;
            }
            if (isBold == true)
                frag.TextState.FontStyle = Aspose.Pdf.Text.FontStyles.Bold;
            return frag;
        }

        /// <summary>
        /// A fixed title style, 22 point bold underlined aqua and centred, with no options.
        /// </summary>
        static public Aspose.Pdf.Text.TextFragment AddItemCenter(string text)
        {
            Aspose.Pdf.Text.TextFragment fragment = new Aspose.Pdf.Text.TextFragment(text);
            fragment.Margin.Top = 25;
            fragment.TextState.FontSize = 22;
            fragment.TextState.Underline = true;
            fragment.Position.XIndent = 10;
            fragment.Position.YIndent = 10;
            fragment.TextState.ForegroundColor = Aspose.Pdf.Color.Aqua;
            fragment.TextState.Font = Aspose.Pdf.Text.FontRepository.FindFont("TimesNewRoman");
            fragment.TextState.Underline = true;
            fragment.TextState.FontStyle = Aspose.Pdf.Text.FontStyles.Bold;
            fragment.HorizontalAlignment = HorizontalAlignment.Center;
            return fragment;
        }
        #endregion
        /// <summary>
        /// The path is imagePath and imageName joined with no separator, so imagePath must end with
        /// one; FileMode.Open throws if the file is missing.
        /// </summary>
        static public Page AddImage(Page page,string imagePath, string imageName, int lowerLeftX = 100, int lowerLeftY = 100, int upperRightX = 200, int upperRightY = 200)
        {            
            using (FileStream imageStream = new FileStream(imagePath + imageName, FileMode.Open))
            {
                page.Resources.Images.Add(imageStream);
                // GSave here and GRestore after the draw keep the matrix below from moving content
                // added to the page later.
                page.Contents.Add(new Aspose.Pdf.Operators.GSave());
                //Define Rectangle and Matrix
                Aspose.Pdf.Rectangle rectangle = new Aspose.Pdf.Rectangle(lowerLeftX, lowerLeftY, upperRightX, upperRightY);
                // Scales the image's unit square to the rectangle and moves it to its lower-left
                // corner; the defaults give [100, 0, 0, 100, 100, 100], a 100 by 100 image at
                // (100, 100).
                Aspose.Pdf.Matrix matrix = new Aspose.Pdf.Matrix(new double[] { rectangle.URX - rectangle.LLX, 0, 0, rectangle.URY - rectangle.LLY, rectangle.LLX, rectangle.LLY });
                page.Contents.Add(new Aspose.Pdf.Operators.ConcatenateMatrix(matrix));
                // The last entry is the image just added; the collection counts from 1.
                Aspose.Pdf.XImage ximage = page.Resources.Images[page.Resources.Images.Count];

                page.Contents.Add(new Aspose.Pdf.Operators.Do(ximage.Name));
                page.Contents.Add(new Aspose.Pdf.Operators.GRestore());
            }
            return page;
        }
        /// <summary>
        /// A header of column names comes first, then one text row per DataTable row. Rows whose
        /// second and third columns differ as text turn red, so dt needs at least three columns or
        /// the indexer throws.
        /// </summary>
        static public Table AddTable(DataTable dt, string tableType = null)
        {
            Table table = new Table();
            table = AddStyle(table);
            Row headerRow = table.Rows.Add();

            for (int i = 0; i < dt.Columns.Count; i++)
                headerRow.Cells.Add(dt.Columns[i].ColumnName);
            headerRow.BackgroundColor = Aspose.Pdf.Color.SkyBlue;
            headerRow.DefaultCellTextState.FontSize = 11;
            headerRow.DefaultCellTextState.FontStyle = Aspose.Pdf.Text.FontStyles.Bold;
            headerRow.DefaultCellTextState.ForegroundColor = Aspose.Pdf.Color.White;
            for (int k = 0; k < dt.Rows.Count; k++)
            {
                Aspose.Pdf.Row row = table.Rows.Add();
                row.DefaultCellTextState.FontSize = 10;
                row.DefaultCellTextState.FontStyle = Aspose.Pdf.Text.FontStyles.Bold;
                for (int l = 0; l < (dt.Columns.Count); l++)
                {
                    row.Cells.Add(dt.Rows[k][l].ToString());
                    if (dt.Rows[k][1].ToString() != dt.Rows[k][2].ToString())
                    {
                        row.BackgroundColor = Aspose.Pdf.Color.Red;
                        row.DefaultCellTextState.ForegroundColor = Aspose.Pdf.Color.White;
                    }
                }
            }
            // Only whether tableType is null matters. When set, the row at index 1 takes the
            // header's look, is re-added at the end, then removed from index 1, so it moves to the
            // bottom.
            if (tableType != null)
            {
                table.Rows[1].BackgroundColor = Aspose.Pdf.Color.SkyBlue;
                table.Rows[1].DefaultCellTextState.ForegroundColor = Aspose.Pdf.Color.White;
                table.Rows[1].DefaultCellTextState.FontSize = 10;
                table.Rows[1].DefaultCellTextState.FontStyle = Aspose.Pdf.Text.FontStyles.Bold;
                table.Rows.Add(table.Rows[1]);
                table.Rows.RemoveAt(1);
            }
            return table;
        }

        /// <summary>
        /// Changes and returns the same table: three fixed column widths, Arial centred cells, 0.6
        /// black borders, padding 10 above and below and 8 at the sides.
        /// </summary>
        static public Table AddStyle(Table table)
        {
            table.Border = new Aspose.Pdf.BorderInfo(Aspose.Pdf.BorderSide.All, 0.6f, Aspose.Pdf.Color.FromRgb(System.Drawing.Color.Black));
            table.Alignment = HorizontalAlignment.Center;
            table.ColumnWidths = "267 80 75";
            table.DefaultCellTextState.Font = Aspose.Pdf.Text.FontRepository.FindFont("Arial");
            table.Margin.Top = 10;
            table.Margin.Right = 100;
            table.DefaultCellTextState.HorizontalAlignment = HorizontalAlignment.Center;
            table.DefaultCellBorder = new Aspose.Pdf.BorderInfo(Aspose.Pdf.BorderSide.All, 0.6f, Aspose.Pdf.Color.FromRgb(System.Drawing.Color.Black));
            Aspose.Pdf.MarginInfo margin = new MarginInfo();
            margin.Top = 10;
            margin.Left = 8;
            margin.Right = 8;
            margin.Bottom = 10;
            table.DefaultCellPadding = margin;
            return table;
        }
                
        /// <summary>
        /// Does nothing if the file is absent. Building the Bitmap throws before the page is
        /// touched if the bytes are no readable image; the second stream stays open as the Aspose
        /// image's stream, shown 300 high.
        /// </summary>
        static public void AddImagesPdf(Page page, string imagePath)
        {
            if (File.Exists(imagePath))
            {
                Aspose.Pdf.Image image = null;

                byte[] bytes = File.ReadAllBytes(imagePath);
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    MemoryStream msImage = new MemoryStream();
                    ms.CopyTo(msImage);
                    ms.Position = 0;
                    msImage.Position = 0;
                    System.Drawing.Image img = new System.Drawing.Bitmap(ms);
                    image = new Aspose.Pdf.Image
                    {
                        ImageStream = msImage
                    };
                    img.Dispose();
                    image.FixHeight = 300;
                    image.Margin = new MarginInfo(5, 5, 5, 5);
                    page.Paragraphs.Add(image);
                }
            }
        }        
    }
}
