// Stand-in for SpssLib (not served by any registry here): the dictionary types that SpssDAL uses.
using System.Collections.Generic;

namespace SpssLib.SpssDataset
{
    public enum DataType { Numeric, Text }

    /// <summary>Format type codes as the system file stores them.</summary>
    public enum FormatType { A = 1, F = 5 }

    public enum MissingValueType { NoMissingValues = 0 }

    public class OutputFormat
    {
        public FormatType FormatType { get; private set; }
        public int FieldWidth { get; private set; }
        public int DecimalPlaces { get; private set; }

        public OutputFormat(FormatType formatType, int fieldWidth, int decimalPlaces)
        {
            FormatType = formatType;
            FieldWidth = fieldWidth;
            DecimalPlaces = decimalPlaces;
        }

        /// <summary>The packed form of a variable record: type, width and decimals, a byte each.</summary>
        internal int ToInt32()
        {
            return ((int)FormatType << 16) | (FieldWidth << 8) | DecimalPlaces;
        }

        internal static OutputFormat FromInt32(int value)
        {
            return new OutputFormat((FormatType)((value >> 16) & 0xFF), (value >> 8) & 0xFF, value & 0xFF);
        }
    }

    public class Variable
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public DataType Type { get; set; }
        /// <summary>Width in bytes of a text variable.</summary>
        public int TextWidth { get; set; }
        public int Width { get; set; }
        public OutputFormat PrintFormat { get; set; }
        public OutputFormat WriteFormat { get; set; }
        public MissingValueType MissingValueType { get; set; }
        public IDictionary<double, string> ValueLabels { get; set; }

        public Variable(string name)
        {
            Name = name;
            ValueLabels = new Dictionary<double, string>();
        }
    }
}
