// Stand-in for SpssLib (not served by any registry here): reads back an uncompressed SPSS system
// file (.sav) such as SpssWriter writes: variables with long names, labels, formats, value labels
// and very long strings, and the cases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SpssLib.SpssDataset;

namespace SpssLib.DataReader
{
    public class Record
    {
        private readonly Dictionary<Variable, object> _values;

        internal Record(Dictionary<Variable, object> values)
        {
            _values = values;
        }

        /// <summary>A double for a numeric value (null when system-missing), the trimmed text otherwise.</summary>
        public object GetValue(Variable variable)
        {
            return _values[variable];
        }
    }

    public class SpssReader : IDisposable
    {
        private readonly Stream _stream;
        private readonly BinaryReader _reader;
        private readonly List<int[]> _segments = new List<int[]>();
        private readonly int _caseCount;

        public IList<Variable> Variables { get; private set; }

        public SpssReader(Stream stream)
        {
            _stream = stream;
            _reader = new BinaryReader(stream, SavFormat.Encoding, true);
            if (SavFormat.Encoding.GetString(_reader.ReadBytes(4)) != "$FL2")
                throw new InvalidDataException("Not an SPSS system file");
            _reader.ReadBytes(60 + 4 + 4);
            // Only uncompressed files are accepted here, while SpssLib also reads the
            // bytecode-compressed files that SPSS writes by default.
            if (_reader.ReadInt32() != 0)
                throw new NotSupportedException("Only uncompressed system files are read");
            _reader.ReadInt32();
            _caseCount = _reader.ReadInt32();
            _reader.ReadBytes(8 + 9 + 8 + 64 + 3);
            ReadDictionary();
        }

        private void ReadDictionary()
        {
            var variables = new List<Variable>();
            var widths = new List<int>();
            var byIndex = new Dictionary<int, Variable>();
            var byShortName = new Dictionary<string, Variable>();
            var shortNames = new List<string>();
            var labels = new Dictionary<double, string>();
            var veryLong = new Dictionary<string, int>();
            int index = 0;
            // Any record type other than 2, 3, 4 and 7 throws in this stub, document records (type
            // 6) included, whereas SpssLib reads files that carry document records.
            for (int type = _reader.ReadInt32(); type != 999; type = _reader.ReadInt32())
            {
                if (type == 2)
                {
                    index++;
                    int width = _reader.ReadInt32();
                    bool hasLabel = _reader.ReadInt32() == 1;
                    int missing = Math.Abs(_reader.ReadInt32());
                    var print = OutputFormat.FromInt32(_reader.ReadInt32());
                    var write = OutputFormat.FromInt32(_reader.ReadInt32());
                    string name = SavFormat.Encoding.GetString(_reader.ReadBytes(8)).TrimEnd();
                    string label = null;
                    if (hasLabel)
                    {
                        int length = _reader.ReadInt32();
                        label = SavFormat.Encoding.GetString(_reader.ReadBytes(length));
                        _reader.ReadBytes((4 - length % 4) % 4);
                    }
                    // Missing-value codes are read past and dropped, so no Variable gets them,
                    // while SpssLib keeps a variable's missing values on it.
                    _reader.ReadBytes(missing * 8);
                    if (width == -1)
                        continue;
                    var variable = new Variable(name)
                    {
                        Label = label,
                        Type = width == 0 ? DataType.Numeric : DataType.Text,
                        TextWidth = width,
                        Width = width == 0 ? print.FieldWidth : width,
                        PrintFormat = print,
                        WriteFormat = write
                    };
                    variables.Add(variable);
                    widths.Add(width);
                    byIndex[index] = variable;
                    byShortName[name] = variable;
                    shortNames.Add(name);
                }
                else if (type == 3)
                {
                    labels = new Dictionary<double, string>();
                    int count = _reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        double value = _reader.ReadDouble();
                        int length = _reader.ReadByte();
                        labels[value] = SavFormat.Encoding.GetString(_reader.ReadBytes(length));
                        _reader.ReadBytes((8 - (length + 1) % 8) % 8);
                    }
                }
                else if (type == 4)
                {
                    int count = _reader.ReadInt32();
                    for (int i = 0; i < count; i++)
                    {
                        var variable = byIndex[_reader.ReadInt32()];
                        foreach (var label in labels)
                            variable.ValueLabels[label.Key] = label.Value;
                    }
                }
                else if (type == 7)
                {
                    int subtype = _reader.ReadInt32();
                    int size = _reader.ReadInt32();
                    string text = SavFormat.Encoding.GetString(_reader.ReadBytes(size * _reader.ReadInt32()));
                    if (subtype == 13)
                        foreach (var pair in text.Split('\t').Select(x => x.Split('=')).Where(x => x.Length == 2 && byShortName.ContainsKey(x[0])))
                            byShortName[pair[0]].Name = pair[1];
                    if (subtype == 14)
                        foreach (var pair in text.Split(new[] { "\0\t" }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=')).Where(x => x.Length == 2))
                            veryLong[pair[0].Trim()] = int.Parse(pair[1]);
                }
                else
                    throw new InvalidDataException("Unknown record type " + type);
            }
            _reader.ReadInt32();

            // A very long string's segments become one variable of its full width.
            Variables = new List<Variable>();
            for (int i = 0; i < variables.Count; i++)
            {
                var variable = variables[i];
                int width;
                int[] segments = veryLong.TryGetValue(shortNames[i], out width) && width > 255
                    ? SavFormat.SegmentWidths(width)
                    : new[] { widths[i] };
                if (segments.Length > 1)
                {
                    variable.TextWidth = width;
                    variable.PrintFormat = variable.WriteFormat = new OutputFormat(FormatType.A, Math.Min(width, 255), 0);
                    i += segments.Length - 1;
                }
                Variables.Add(variable);
                _segments.Add(segments);
            }
        }

        public IEnumerable<Record> Records
        {
            get
            {
                for (int n = 0; _caseCount < 0 || n < _caseCount; n++)
                {
                    if (_stream.CanSeek && _stream.Position >= _stream.Length)
                        yield break;
                    var values = new Dictionary<Variable, object>();
                    for (int i = 0; i < Variables.Count; i++)
                    {
                        if (Variables[i].Type == DataType.Numeric)
                        {
                            double number = _reader.ReadDouble();
                            values[Variables[i]] = number == SavFormat.SysMiss ? (object)null : number;
                            continue;
                        }
                        var bytes = new List<byte>();
                        foreach (int width in _segments[i])
                            bytes.AddRange(_reader.ReadBytes(SavFormat.Slots(width) * 8).Take(width));
                        values[Variables[i]] = SavFormat.Encoding.GetString(bytes.Take(Variables[i].TextWidth).ToArray()).TrimEnd(' ');
                    }
                    yield return new Record(values);
                }
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
            _stream.Dispose();
        }
    }
}
