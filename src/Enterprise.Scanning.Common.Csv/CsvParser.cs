/*
 * Splits text from a stream into rows of string fields in one character-by-character pass, so
 * quoted fields can span commas and line breaks. Parse wraps the stream in a reader of the chosen
 * encoding and hands it to ReadRows, an iterator that yields each row as soon as it is complete.
 * Parse then drops the first row when a header is expected.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Enterprise.Scanning.Common.Csv
{
    /// <summary>
    /// Comma separated rows; a field that holds a comma, a quote or a line break is in double
    /// quotes, with each quote inside doubled. Empty lines are skipped.
    /// </summary>
    public sealed class CsvParser
    {
        private readonly Encoding _encoding;
        private readonly bool _hasHeader;

        public CsvParser(Encoding encoding, bool hasHeader)
        {
            // A null encoding falls back to UTF-8.
            _encoding = encoding ?? Encoding.UTF8;
            _hasHeader = hasHeader;
        }

        /// <summary>
        /// Lazy: the stream is read as the rows are enumerated. A header row is skipped.
        /// </summary>
        public IEnumerable<string[]> Parse(Stream stream)
        {
            var rows = ReadRows(new StreamReader(stream, _encoding));
            // Skip(1) drops the first yielded row, which is the first non-empty line because
            // ReadRows never yields empty ones. Enumerate the result once: a second pass starts
            // ReadRows again on the same reader, from wherever the first pass stopped.
            return _hasHeader ? rows.Skip(1) : rows;
        }

        private static IEnumerable<string[]> ReadRows(TextReader reader)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            var isQuoted = false;
            // rowHasContent tells a blank line, which is skipped, apart from a row of empty
            // fields. A lone comma or a pair of quotes sets it, so a line holding only a comma
            // yields two empty fields, and a line holding only two quotes yields one.
            var rowHasContent = false;
            int character;
            while ((character = reader.Read()) != -1)
            {
                var symbol = (char)character;
                // Inside quotes every character is kept, including commas, line feeds and carriage
                // returns. A doubled quote adds one quote, and a single quote ends quoting. For
                // a,"b,""c""" the row is a and b,"c".
                if (isQuoted)
                {
                    if (symbol != '"')
                    {
                        field.Append(symbol);
                    }
                    else if (reader.Peek() == '"')
                    {
                        field.Append((char)reader.Read());
                    }
                    else
                    {
                        isQuoted = false;
                    }
                    continue;
                }
                switch (symbol)
                {
                    // A quote opens quoting wherever it appears, and the quoted text joins
                    // whatever the field already holds.
                    case '"':
                        isQuoted = true;
                        rowHasContent = true;
                        break;
                    case ',':
                        fields.Add(field.ToString());
                        field.Clear();
                        rowHasContent = true;
                        break;
                    case '\n':
                        if (rowHasContent)
                        {
                            fields.Add(field.ToString());
                            yield return fields.ToArray();
                        }
                        fields.Clear();
                        field.Clear();
                        rowHasContent = false;
                        break;
                    // Outside quotes a carriage return is dropped, so CRLF endings act as plain
                    // line feeds.
                    case '\r':
                        break;
                    default:
                        field.Append(symbol);
                        rowHasContent = true;
                        break;
                }
            }
            // A last row with no closing line feed is still emitted.
            if (rowHasContent)
            {
                fields.Add(field.ToString());
                yield return fields.ToArray();
            }
        }
    }
}
