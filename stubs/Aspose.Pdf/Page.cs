// Stand-in for Aspose.Pdf (a paid library that is not served here): only the members that
// AsposePdfUtil calls. Nothing is rendered or saved; the objects hold what is set and added.
using System.Collections.Generic;
using System.IO;

namespace Aspose.Pdf
{
    /// <summary>
    /// Only None, Center and Right are defined here, but Aspose.Pdf also defines Left, Justify and
    /// FullJustify.
    /// </summary>
    public enum HorizontalAlignment { None, Center, Right }

    /// <summary>
    /// Only Top is defined here, but Aspose.Pdf also has None, Center and Bottom.
    /// </summary>
    public enum VerticalAlignment { Top }

    /// <summary>
    /// Only All is defined here, but Aspose.Pdf also has None, Left, Top, Right, Bottom and Box.
    /// </summary>
    public enum BorderSide { All }

    public class Color
    {
        public System.Drawing.Color Value { get; private set; }

        public static Color Aqua { get { return FromRgb(System.Drawing.Color.Aqua); } }
        public static Color SkyBlue { get { return FromRgb(System.Drawing.Color.SkyBlue); } }
        public static Color White { get { return FromRgb(System.Drawing.Color.White); } }
        public static Color Red { get { return FromRgb(System.Drawing.Color.Red); } }

        public static Color FromRgb(System.Drawing.Color color)
        {
            return new Color { Value = color };
        }
    }

    public class MarginInfo
    {
        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }

        public MarginInfo() { }

        public MarginInfo(double left, double bottom, double right, double top)
        {
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }
    }

    public class BorderInfo
    {
        public BorderSide Side { get; private set; }
        public float Width { get; private set; }
        public Color Color { get; private set; }

        public BorderInfo(BorderSide side, float width, Color color)
        {
            Side = side;
            Width = width;
            Color = color;
        }
    }

    public class Rectangle
    {
        public double LLX { get; private set; }
        public double LLY { get; private set; }
        public double URX { get; private set; }
        public double URY { get; private set; }

        public Rectangle(double llx, double lly, double urx, double ury)
        {
            LLX = llx;
            LLY = lly;
            URX = urx;
            URY = ury;
        }
    }

    public class Matrix
    {
        public double[] Data { get; private set; }

        public Matrix(double[] data)
        {
            Data = data;
        }
    }

    /// <summary>
    /// This class is empty here, but in Aspose.Pdf it is the abstract base of the page
    /// content-stream operators.
    /// </summary>
    public class Operator { }

    public class BaseParagraph
    {
        public MarginInfo Margin { get; set; } = new MarginInfo();
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public bool IsInLineParagraph { get; set; }
    }

    public class Image : BaseParagraph
    {
        public Stream ImageStream { get; set; }
        public double FixHeight { get; set; }
    }

    public class XImage
    {
        public string Name { get; private set; }
        public byte[] Data { get; private set; }

        public XImage(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }
    }

    /// <summary>Images of a page; the indexer is 1-based.</summary>
    public class XImageCollection
    {
        private readonly List<XImage> _images = new List<XImage>();

        public int Count { get { return _images.Count; } }

        public XImage this[int index] { get { return _images[index - 1]; } }

        public void Add(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            _images.Add(new XImage("Im" + (_images.Count + 1), ms.ToArray()));
        }
    }

    public class Resources
    {
        public XImageCollection Images { get; } = new XImageCollection();
    }

    public class Page
    {
        public Resources Resources { get; } = new Resources();
        public List<Operator> Contents { get; } = new List<Operator>();
        public List<BaseParagraph> Paragraphs { get; } = new List<BaseParagraph>();
    }

    public class TextStamp
    {
        public string Value { get; private set; }
        public double TopMargin { get; set; }
        public double LeftMargin { get; set; }
        public double RightMargin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        public TextStamp(string value)
        {
            Value = value;
        }
    }
}
