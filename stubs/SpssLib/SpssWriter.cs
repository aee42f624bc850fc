// Stand-in for SpssLib (not served by any registry here): writes an uncompressed SPSS system
// file (.sav) from a list of variables and records, as described by the published format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SpssLib.SpssDataset;

namespace SpssLib.DataReader
{
    /// <summary>
    /// Empty in this stub, so no option reaches the writer; SpssLib's SpssOptions carries settings
    /// such as whether the data is compressed.
    /// </summary>
    public class SpssOptions
    {
    }

    public class SpssWriter : IDisposable
    {
        private readonly Stream _stream;
        private readonly BinaryWriter _writer;
        private readonly List<Variable> _variables;
        private readonly List<int[]> _segments;
        private int _caseCount;

        /// <summary>
        /// The options argument is ignored and every file comes out uncompressed, whereas SpssLib's
        /// writer compresses the data by default.
        /// </summary>
        public SpssWriter(Stream stream, IEnumerable<Variable> variables, SpssOptions options)
        {
            _stream = stream;
            _writer = new BinaryWriter(stream, SavFormat.Encoding, true);
            _variables = variables.ToList();
            _segments = _variables.Select(x => SavFormat.SegmentWidths(x.TextWidth)).ToList();
            WriteDictionary();
        }

        private void WriteDictionary()
        {
            var shortNames = new HashSet<string>();
            var longNames = new List<string>();
            var veryLongStrings = new List<string>();
            var valueLabels = new List<KeyValuePair<int, Variable>>();
            var records = new MemoryStream();
            var w = new BinaryWriter(records, SavFormat.Encoding);
            int index = 1;
            for (int v = 0; v < _variables.Count; v++)
            {
                var variable = _variables[v];
                string shortName = ShortName(variable.Name, shortNames);
                longNames.Add(shortName + "=" + variable.Name);
                if (variable.Type == DataType.Numeric)
                {
                    if (variable.ValueLabels.Count > 0)
                        valueLabels.Add(new KeyValuePair<int, Variable>(index, variable));
                    WriteVariableRecord(w, 0, shortName, variable.Label, variable.PrintFormat.ToInt32(), variable.WriteFormat.ToInt32());
                    index++;
                    continue;
                }
                var segments = _segments[v];
                if (segments.Length > 1)
                    veryLongStrings.Add(shortName + "=" + variable.TextWidth.ToString("00000") + "\0\t");
                for (int s = 0; s < segments.Length; s++)
                {
                    int format = ((int)FormatType.A << 16) | (segments[s] << 8);
                    WriteVariableRecord(w, segments[s], s == 0 ? shortName : ShortName(variable.Name.Substring(0, 1) + s, shortNames),
                        s == 0 ? variable.Label : null, format, format);
                    for (int c = 1; c < SavFormat.Slots(segments[s]); c++)
                        WriteVariableRecord(w, -1, "", null, 0, 0);
                    index += SavFormat.Slots(segments[s]);
                }
            }

            foreach (var pair in valueLabels)
            {
                w.Write(3);
                w.Write(pair.Value.ValueLabels.Count);
                foreach (var label in pair.Value.ValueLabels)
                {
                    w.Write(label.Key);
                    byte[] text = SavFormat.Truncate(label.Value, 120);
                    w.Write((byte)text.Length);
                    w.Write(text);
                    w.Write(new byte[(8 - (text.Length + 1) % 8) % 8]);
                }
                w.Write(4);
                w.Write(1);
                w.Write(pair.Key);
            }

            // Machine integer info: version, machine, IEEE floats, compression, little-endian, UTF-8.
            WriteExtension(w, 3, 4, new[] { 1, 0, 0, -1, 1, 1, 2, 65001 }.SelectMany(BitConverter.GetBytes).ToArray());
            // Machine floating-point info: system-missing, highest and lowest values.
            WriteExtension(w, 4, 8, new[] { SavFormat.SysMiss, double.MaxValue, SavFormat.Lowest }.SelectMany(BitConverter.GetBytes).ToArray());
            WriteExtension(w, 13, 1, SavFormat.Encoding.GetBytes(string.Join("\t", longNames)));
            if (veryLongStrings.Count > 0)
                WriteExtension(w, 14, 1, SavFormat.Encoding.GetBytes(string.Concat(veryLongStrings)));
            WriteExtension(w, 20, 1, SavFormat.Encoding.GetBytes("UTF-8"));
            w.Write(999);
            w.Write(0);
            w.Flush();

            WriteHeader(index - 1, -1);
            records.WriteTo(_stream);
        }

        private void WriteHeader(int slots, int cases)
        {
            var now = DateTime.Now;
            _writer.Write(SavFormat.Encoding.GetBytes("$FL2"));
            _writer.Write(SavFormat.Pad("@(#) SPSS DATA FILE", 60));
            _writer.Write(2);
            _writer.Write(slots);
            _writer.Write(0);
            _writer.Write(0);
            _writer.Write(cases);
            _writer.Write(100.0);
            _writer.Write(SavFormat.Pad(now.ToString("dd MMM yy", CultureInfo.InvariantCulture), 9));
            _writer.Write(SavFormat.Pad(now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), 8));
            _writer.Write(SavFormat.Pad("", 64));
            _writer.Write(new byte[3]);
            _writer.Flush();
        }

        private static void WriteVariableRecord(BinaryWriter w, int type, string name, string label, int printFormat, int writeFormat)
        {
            w.Write(2);
            w.Write(type);
            w.Write(label == null ? 0 : 1);
            // The missing-value count is always written as 0, so no variable's missing values are
            // saved, unlike SpssLib, which writes the missing values a variable has.
            w.Write(0);
            w.Write(printFormat);
            w.Write(writeFormat);
            w.Write(SavFormat.Pad(name, 8));
            if (label != null)
            {
                byte[] text = SavFormat.Truncate(label, 255);
                w.Write(text.Length);
                w.Write(text);
                w.Write(new byte[(4 - text.Length % 4) % 4]);
            }
        }

        private static void WriteExtension(BinaryWriter w, int subtype, int size, byte[] data)
        {
            w.Write(7);
            w.Write(subtype);
            w.Write(size);
            w.Write(data.Length / size);
            w.Write(data);
        }

        /// <summary>A unique upper-case name of at most 8 bytes, as the variable records hold.</summary>
        private static string ShortName(string name, HashSet<string> used)
        {
            string stem = new string(name.ToUpperInvariant().Where(c => c < 128).ToArray());
            string shortName = stem.Length > 8 ? stem.Substring(0, 8) : stem;
            for (int n = 1; shortName.Length == 0 || used.Contains(shortName); n++)
            {
                string suffix = n.ToString();
                shortName = (stem.Length > 8 - suffix.Length ? stem.Substring(0, 8 - suffix.Length) : stem) + suffix;
            }
            used.Add(shortName);
            return shortName;
        }

        /// <summary>One case: a double for a numeric value (system-missing for null), padded text otherwise.</summary>
        public void WriteRecord(object[] record)
        {
            for (int i = 0; i < _variables.Count; i++)
            {
                var variable = _variables[i];
                object value = record[i];
                if (variable.Type == DataType.Numeric)
                {
                    double number;
                    if (value == null || !double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        number = SavFormat.SysMiss;
                    _writer.Write(number);
                    continue;
                }
                byte[] text = SavFormat.Truncate(value == null ? "" : value.ToString(), variable.TextWidth);
                int offset = 0;
                foreach (int width in _segments[i])
                {
                    var segment = new byte[SavFormat.Slots(width) * 8];
                    for (int b = 0; b < segment.Length; b++)
                        segment[b] = offset + b < text.Length && b < width ? text[offset + b] : (byte)' ';
                    _writer.Write(segment);
                    offset += width;
                }
            }
            _caseCount++;
        }

        /// <summary>Completes the file: the case count goes into the header when the stream can seek.</summary>
        public void EndFile()
        {
            _writer.Flush();
            if (_stream.CanSeek)
            {
                long end = _stream.Position;
                _stream.Position = 80;
                _writer.Write(_caseCount);
                _writer.Flush();
                _stream.Position = end;
            }
        }

        public void Dispose()
        {
            _writer.Dispose();
        }
    }

    internal static class SavFormat
    {
        public static readonly Encoding Encoding = new UTF8Encoding(false);
        public static readonly double SysMiss = -double.MaxValue;
        public static readonly double Lowest = BitConverter.Int64BitsToDouble(unchecked((long)0xffeffffffffffffeUL));

        /// <summary>8-byte slots that a string of this width takes in a case.</summary>
        public static int Slots(int width)
        {
            return width == 0 ? 1 : (width + 7) / 8;
        }

        /// <summary>A string wider than 255 is stored as segments of 255, one for each 252 bytes of its width.</summary>
        public static int[] SegmentWidths(int width)
        {
            if (width <= 255)
                return new[] { width };
            int n = (width + 251) / 252;
            var widths = Enumerable.Repeat(255, n).ToArray();
            widths[n - 1] = width - (n - 1) * 252;
            return widths;
        }

        public static byte[] Pad(string text, int length)
        {
            var bytes = Enumerable.Repeat((byte)' ', length).ToArray();
            byte[] source = Truncate(text, length);
            Array.Copy(source, bytes, source.Length);
            return bytes;
        }

        /// <summary>UTF-8 bytes of the text, cut to at most max bytes without splitting a character.</summary>
        public static byte[] Truncate(string text, int max)
        {
            byte[] bytes = Encoding.GetBytes(text);
            if (bytes.Length <= max)
                return bytes;
            int length = max;
            while (length > 0 && (bytes[length] & 0xC0) == 0x80)
                length--;
            return bytes.Take(length).ToArray();
        }
    }
}
