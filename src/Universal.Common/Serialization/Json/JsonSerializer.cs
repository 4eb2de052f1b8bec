/*
 * Writes a dictionary as one flat JSON object and reads one back with Peek and single-character
 * Read, so parsing consumes no characters beyond the tokens it takes. Values are written by
 * runtime type, with byte arrays as base64 and dates in round-trip format, but are read back only
 * as strings, booleans, null, int, long or decimal, so the written type is not kept. A value
 * starting with '{' or '[' yields an empty token and a FormatException. DeserializeBinary builds
 * on Deserialize and decodes each base64 string into bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Universal.Common.Serialization.Json
{
    /// <summary>
    /// Writes and reads one flat JSON object per call (several objects may follow each other on one stream).
    /// </summary>
    public static class JsonSerializer
    {
        /// <summary>
        /// Writes the dictionary as one JSON object (values as objects, byte arrays as base64 strings).
        /// </summary>
        public static void Serialize<T>(TextWriter tw, IDictionary<string, T> dictionary)
        {
            using (new EnclosingWriter(tw, '{', '}'))
            {
                bool first = true;
                foreach (var kvp in dictionary)
                {
                    // The comma goes before every member but the first, so no trailing comma is
                    // written and an empty dictionary writes no members.
                    if (!first)
                    {
                        tw.Write(',');
                    }
                    first = false;
                    // Keys use the same escaping as string values, so a key containing quotes or
                    // control characters stays valid JSON.
                    WriteString(tw, kvp.Key);
                    tw.Write(':');
                    WriteValue(tw, kvp.Value);
                }
            }
        }

        public static Dictionary<string, object> Deserialize(TextReader tr)
        {
            var result = new Dictionary<string, object>();
            using (new EnclosingReader(tr, '{', '}'))
            {
                // Each pass peeks without consuming: a '}' ends the loop and is left in the
                // reader, anything else must start a key string.
                while (SkipWhitespace(tr) != '}')
                {
                    string key = ReadString(tr);
                    ReadChar(tr, ':');
                    // A repeated key overwrites the earlier value, so the last occurrence wins.
                    result[key] = ReadValue(tr);
                    // The comma is optional: members separated only by whitespace are accepted,
                    // and a trailing comma before '}' is tolerated, because the loop test skips
                    // whitespace and checks for '}' again.
                    if (SkipWhitespace(tr) == ',')
                    {
                        tr.Read();
                    }
                }
            }
            return result;
        }

        public static Dictionary<string, byte[]> DeserializeBinary(TextReader tr)
        {
            var result = new Dictionary<string, byte[]>();
            foreach (var kvp in Deserialize(tr))
            {
                // Every non-null value must be a string: a number or boolean makes the cast throw
                // InvalidCastException, and text that is not base64 throws FormatException.
                result[kvp.Key] = kvp.Value == null ? null : Convert.FromBase64String((string)kvp.Value);
            }
            return result;
        }

        /// <summary>
        /// Skips whitespace and reads the expected character.
        /// </summary>
        public static void ReadChar(TextReader tr, char expected)
        {
            SkipWhitespace(tr);
            int c = tr.Read();
            if (c != expected)
            {
                throw new FormatException(c < 0
                    ? "unexpected end of json, expected '" + expected + "'"
                    : "unexpected '" + (char)c + "' in json, expected '" + expected + "'");
            }
        }

        private static int SkipWhitespace(TextReader tr)
        {
            int c;
            // Peek leaves the first non-whitespace character in the reader and returns it, so
            // callers decide the next step without consuming it; -1 means end of input.
            while ((c = tr.Peek()) >= 0 && char.IsWhiteSpace((char)c))
            {
                tr.Read();
            }
            return c;
        }

        private static void WriteValue(TextWriter tw, object value)
        {
            if (value == null)
            {
                tw.Write("null");
            }
            else if (value is bool)
            {
                // Booleans are written as JSON literals, not strings, and read back as bool.
                tw.Write((bool)value ? "true" : "false");
            }
            else if (value is string || value is Enum)
            {
                // Enums are written by name and read back as strings; GetValue in
                // DictionaryExtensions can parse such a name back case-insensitively.
                WriteString(tw, value.ToString());
            }
            else if (value is byte[])
            {
                WriteString(tw, Convert.ToBase64String((byte[])value));
            }
            else if (value is DateTimeOffset)
            {
                // The "o" format keeps fractional seconds and the offset; the result reads back as
                // a string, not a date.
                WriteString(tw, ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture));
            }
            else if (value is DateTime)
            {
                WriteString(tw, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
            }
            else if (value is int || value is long || value is decimal || value is short || value is byte
                     || value is uint || value is ulong || value is ushort || value is sbyte)
            {
                // Integers and decimal are written invariantly as bare numbers; on reading, a
                // short 5 comes back as int 5 and a ulong above long.MaxValue as decimal.
                tw.Write(((IFormattable)value).ToString(null, CultureInfo.InvariantCulture));
            }
            else if (value is double || value is float)
            {
                // "R" gives a text that parses back to the same double, e.g. 1E+20; on reading,
                // NumberStyles.Float accepts the exponent and the value comes back as decimal.
                tw.Write(((IFormattable)value).ToString("R", CultureInfo.InvariantCulture));
            }
            else
            {
                // Any other type is written as its invariant string and therefore reads back as a
                // string.
                WriteString(tw, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        private static void WriteString(TextWriter tw, string s)
        {
            tw.Write('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': tw.Write("\\\""); break;
                    case '\\': tw.Write("\\\\"); break;
                    case '\n': tw.Write("\\n"); break;
                    case '\r': tw.Write("\\r"); break;
                    case '\t': tw.Write("\\t"); break;
                    case '\b': tw.Write("\\b"); break;
                    case '\f': tw.Write("\\f"); break;
                    default:
                        if (c < ' ')
                        {
                            tw.Write("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            tw.Write(c);
                        }
                        break;
                }
            }
            tw.Write('"');
        }

        private static string ReadString(TextReader tr)
        {
            ReadChar(tr, '"');
            var sb = new StringBuilder();
            while (true)
            {
                // Characters are read one at a time so that nothing after the closing quote is
                // consumed.
                int c = tr.Read();
                if (c < 0)
                {
                    throw new FormatException("unterminated string in json");
                }
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c == '\\')
                {
                    // An escape at end of input reads -1, which falls to the default case and is
                    // reported as an invalid escape.
                    c = tr.Read();
                    switch (c)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            var hex = new char[4];
                            // ReadBlock reads until four characters arrive or input ends, so fewer
                            // than four means the string was cut off; "0041" parses as hex 65,
                            // giving 'A', and non-hex digits make int.Parse throw FormatException.
                            if (tr.ReadBlock(hex, 0, 4) != 4)
                            {
                                throw new FormatException("unterminated string in json");
                            }
                            sb.Append((char)int.Parse(new string(hex), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            break;
                        case '"':
                        case '\\':
                        // An escaped '/' is accepted on input, though WriteString never writes
                        // one.
                        case '/':
                            sb.Append((char)c);
                            break;
                        default:
                            throw new FormatException("invalid escape in json string");
                    }
                }
                else
                {
                    sb.Append((char)c);
                }
            }
        }

        private static object ReadValue(TextReader tr)
        {
            int c = SkipWhitespace(tr);
            if (c == '"')
            {
                return ReadString(tr);
            }

            var sb = new StringBuilder();
            // A bare token runs while characters are letters, digits, signs or '.', which covers
            // the literals, integers and exponent numbers, and stops at ',', '}', whitespace or a
            // quote without consuming it.
            while ((c = tr.Peek()) >= 0 && (char.IsLetterOrDigit((char)c) || c == '-' || c == '+' || c == '.'))
            {
                sb.Append((char)tr.Read());
            }
            string token = sb.ToString();
            // Literals match case-sensitively, so "True" is no boolean and ends in the
            // invalid-value exception.
            switch (token)
            {
                case "null":
                    return null;
                case "true":
                    return true;
                case "false":
                    return false;
            }

            int i;
            long l;
            decimal d;
            // The narrowest type is tried first: "42" gives int, "3000000000" exceeds int.MaxValue
            // and gives long, "1.5" gives decimal.
            if (int.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i))
            {
                return i;
            }
            if (long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
            {
                return l;
            }
            if (decimal.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            throw new FormatException("invalid value '" + token + "' in json");
        }
    }
}
