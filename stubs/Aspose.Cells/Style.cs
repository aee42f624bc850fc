// Stand-in for Aspose.Cells (a paid library that is not served here): a style holds what is set
// on it and is applied to ClosedXML cells, rows and columns; one taken from a row or column
// applies each setting to it at once.
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public class StyleFlag
    {
        public bool NumberFormat { get; set; }
        public bool CellShading { get; set; }
        public bool FontColor { get; set; }
    }

    public class Font
    {
        private readonly Style _style;
        private string _name;
        private bool? _isBold;
        private System.Drawing.Color? _color;

        internal Font(Style style)
        {
            _style = style;
        }

        public string Name { get { return _name; } set { _name = value; _style.Changed(); } }
        public bool IsBold { get { return _isBold == true; } set { _isBold = value; _style.Changed(); } }
        public System.Drawing.Color Color { get { return _color ?? System.Drawing.Color.Black; } set { _color = value; _style.Changed(); } }

        internal void ApplyTo(IXLFont font, StyleFlag flag)
        {
            if (flag == null && _isBold != null)
                font.Bold = _isBold.Value;
            if ((flag == null || flag.FontColor) && _color != null)
                font.FontColor = XLColor.FromColor(_color.Value);
        }
    }

    public class Style
    {
        private readonly IXLStyle _target;
        private string _custom;
        private BackgroundType? _pattern;
        private System.Drawing.Color? _foregroundColor;
        private bool? _isTextWrapped;

        public Style()
        {
            Font = new Font(this);
        }

        internal Style(IXLStyle target) : this()
        {
            _target = target;
        }

        public Font Font { get; private set; }
        public string Custom { get { return _custom; } set { _custom = value; Changed(); } }
        public BackgroundType Pattern { set { _pattern = value; Changed(); } }
        public System.Drawing.Color ForegroundColor { get { return _foregroundColor ?? System.Drawing.Color.Empty; } set { _foregroundColor = value; Changed(); } }
        public bool IsTextWrapped { get { return _isTextWrapped == true; } set { _isTextWrapped = value; Changed(); } }

        internal void Changed()
        {
            if (_target != null)
                ApplyTo(_target, null);
        }

        /// <summary>Applies what is set; with a flag, only the parts that the flag names.</summary>
        internal void ApplyTo(IXLStyle style, StyleFlag flag)
        {
            if ((flag == null || flag.NumberFormat) && _custom != null)
                style.NumberFormat.Format = _custom;
            if ((flag == null || flag.CellShading) && _pattern == BackgroundType.Solid && _foregroundColor != null)
                style.Fill.SetBackgroundColor(XLColor.FromColor(_foregroundColor.Value));
            if (flag == null && _isTextWrapped != null)
                style.Alignment.WrapText = _isTextWrapped.Value;
            Font.ApplyTo(style.Font, flag);
        }
    }
}
