// Stand-in for Aspose.Pdf (a paid library that is not served here): the text and operator
// members that AsposePdfUtil calls, holding what is set.
namespace Aspose.Pdf.Text
{
    /// <summary>
    /// Holds text and drawing-operator settings as plain properties; nothing here lays out,
    /// measures or renders text.
    /// </summary>
    public enum FontStyles { Regular, Bold }

    public class Font
    {
        public string FontName { get; private set; }

        public Font(string fontName)
        {
            FontName = fontName;
        }
    }

    public static class FontRepository
    {
        /// <summary>
        /// Builds a Font for any name without looking it up among the fonts Aspose can find.
        /// </summary>
        public static Font FindFont(string fontName)
        {
            return new Font(fontName);
        }
    }

    public class TextState
    {
        public float FontSize { get; set; }
        public Font Font { get; set; }
        public bool Underline { get; set; }
        public FontStyles FontStyle { get; set; }
        public Color ForegroundColor { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
    }

    public class Position
    {
        public double XIndent { get; set; }
        public double YIndent { get; set; }

        public Position(double xIndent, double yIndent)
        {
            XIndent = xIndent;
            YIndent = yIndent;
        }
    }

    public class TextFragment : BaseParagraph
    {
        public string Text { get; private set; }
        public TextState TextState { get; } = new TextState();
        public Position Position { get; set; } = new Position(0, 0);

        public TextFragment(string text)
        {
            Text = text;
        }
    }
}

namespace Aspose.Pdf.Operators
{
    public class GSave : Operator { }

    public class GRestore : Operator { }

    public class ConcatenateMatrix : Operator
    {
        public Matrix Matrix { get; private set; }

        public ConcatenateMatrix(Matrix matrix)
        {
            Matrix = matrix;
        }
    }

    public class Do : Operator
    {
        public string Name { get; private set; }

        public Do(string name)
        {
            Name = name;
        }
    }
}
