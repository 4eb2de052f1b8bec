/*
 * Builds and parses a text format in which values are appended one after another and read back in
 * the same order by DeNormalize methods that advance a shared ref index. Strings that may contain
 * newlines are prefixed with their newline count, so the reader knows how many delimiters belong
 * to the value. Ints, timestamps and base64 byte arrays are plain text followed by a delimiter,
 * while bools are a single 't' or 'f' with no delimiter. Reads must mirror the write sequence
 * exactly, since nothing in the text names the field that follows.
 */
namespace Universal.Common.Serialization
{
    using System;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// provides normalization servces for building and parsing concatenated URLs
    /// </summary>
    public static class Normalizer
    {
        private const char Delimiter = '\n';

        public static string Normalize(string s, bool canContainNewlines)
        {
            if (s == null)
            {
                s = string.Empty;
            }

            string result;
            // Example: "a\nb" has one newline and becomes "1\na\nb\n"; the empty string becomes
            // "0\n\n".
            if (canContainNewlines)
            {
                var newlineCount = CountDelimitersInString(s, Delimiter);
                result = newlineCount.ToString(CultureInfo.InvariantCulture) + Delimiter + s + Delimiter;
            }
            else
            {
                // Without a count prefix an embedded newline would be read back as the end of the
                // value.
                if (s.Contains(Delimiter))
                {
                    throw new ArgumentException("String mustn´t contain delimiter character", "s");
                }

                result = s + Delimiter;
            }

            return result;
        }

        public static string Normalize(string s)
        {
            return Normalize(s, true);
        }

        /// <summary>
        /// Counts every occurrence; stepping past each match keeps IndexOf from finding the same
        /// one again.
        /// </summary>
        private static int CountDelimitersInString(string s, char delimiter)
        {
            var result = 0;
            var position = 0;

            while ((position = s.IndexOf(delimiter, position)) != -1)
            {
                result++;
                position++;
            }

            return result;
        }

        /// <summary>
        /// Reads one string written by Normalize(s, canContainNewlines) from index and leaves index
        /// just past its last delimiter; the flag must match the one used when writing. Tracing
        /// "1\na\nb\n" from 0: the count 1 is read and index moves to 2, so two delimiters are
        /// consumed (at 3 and 5), index ends at 6, and the text from 2 up to 5, "a\nb", is
        /// returned.
        /// </summary>
        public static string DeNormalize(string concatenatedParameters, ref int index, bool canContainNewlines)
        {
            if (concatenatedParameters == null)
            {
                return null;
            }

            // This tests the whole string, not the part from index, and returns without moving
            // index.
            if (string.IsNullOrWhiteSpace(concatenatedParameters))
            {
                return "";
            }

            int posDelimiter;
            var newlinesLeft = 1;

            if (canContainNewlines)
            {
                newlinesLeft += DeNormalizeInt32(concatenatedParameters, ref index);
            }

            var posStart = index;
            do
            {
                posDelimiter = concatenatedParameters.IndexOf(Delimiter, index);
                index = posDelimiter + 1;
                newlinesLeft--;
            } while (newlinesLeft > 0);

            // With no delimiter found the rest of the text is taken as the value.
            if (posDelimiter < 0)
            {
                return concatenatedParameters.Substring(posStart);
            }
            else
            {
                return concatenatedParameters.Substring(posStart, posDelimiter - posStart);               
            }
        }

        public static string DeNormalize(string concatenatedParameters, ref int index)
        {
            return DeNormalize(concatenatedParameters, ref index, true);
        }

        public static string Normalize(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture) + Delimiter;
        }

        public static int DeNormalizeInt32(string concatenatedParameters, ref int index)
        {
            if (string.IsNullOrWhiteSpace(concatenatedParameters))
            {
                throw new ArgumentNullException("concatenatedParameters");
            }

            // The number runs from index to the next delimiter; index then moves past that
            // delimiter.
            var posDelimiter = concatenatedParameters.IndexOf(Delimiter, index);
            if (posDelimiter < 0)
            {
                throw new ArgumentException("no posDelimiter found");
            }

            var valueAsString = concatenatedParameters.Substring(index, posDelimiter - index);
            var result = int.Parse(valueAsString);
            index = posDelimiter + 1;
            return result;
        }

        public static string Normalize(int? value)
        {
            if (value.HasValue)
            {
                // The leading bool means "is null": 5 becomes "f5\n" and null becomes just "t".
                return Normalize(false) + Normalize(value.Value);
            }
            else
            {
                return Normalize(true);
            }
        }

        public static int? DeNormalizeNullableInt32(string concatenatedParameters, ref int index)
        {
            var isNull = DeNormalizeBool(concatenatedParameters, ref index);

            if (isNull)
            {
                return null;
            }
            else
            {
                return DeNormalizeInt32(concatenatedParameters, ref index);
            }
        }

        /// <summary>
        /// The char fields are compile-time constants, so these readonly strings get the right
        /// values even though they are declared first.
        /// </summary>
        private static readonly string NormalizedBoolTrueString = new string(NormalizedBoolTrueChar, 1);
        private static readonly string NormalizedBoolFalseString = new string(NormalizedBoolFalseChar, 1);
        private const char NormalizedBoolTrueChar = 't';
        private const char NormalizedBoolFalseChar = 'f';

        public static bool DeNormalizeBool(string concatenatedParameters, ref int index)
        {
            if (concatenatedParameters == null)
            {
                throw new ArgumentNullException("concatenatedParameters");
            }

            // Any character other than 't' reads as false; index must point inside the string or
            // the indexer throws.
            var b = (concatenatedParameters[index] == NormalizedBoolTrueChar);
            index++;
            return b;
        }

        public static string Normalize(bool b)
        {
            if (!b)
            {
                return NormalizedBoolFalseString;
            }
            else
            {
                return NormalizedBoolTrueString;
            }
        }

        public static string Normalize(DateTimeOffset timestamp)
        {
            // The round-trip "o" format keeps the offset and full tick precision.
            return timestamp.ToString("o", CultureInfo.InvariantCulture) + Delimiter;
        }

        public static DateTimeOffset DeNormalizeDateTimeOffset(string concatenatedParameters, ref int index)
        {
            if (string.IsNullOrEmpty(concatenatedParameters))
            {
                throw new ArgumentException("concatenatedParameters");
            }

            // The value must be followed by a delimiter; without one posDelim is -1 and Substring
            // throws.
            var posDelim = concatenatedParameters.IndexOf(Delimiter, index);
            var dto = DateTimeOffset.Parse(concatenatedParameters.Substring(index, posDelim - index), CultureInfo.InvariantCulture);
            index = posDelim + 1;
            return dto;
        }

        [Obsolete]
        public static string Normalize(byte[] array)
        {
            if (array == null)
            {
                return string.Empty + Delimiter;
            }
            else
            {
                return Convert.ToBase64String(array, Base64FormattingOptions.None) + Delimiter;
            }
        }

        public static string Normalize2(byte[] array)
        {
            // Base64 written without line breaks never contains the delimiter, so the no-newline
            // form is enough.
            var s = ((array == null) ? "" : Convert.ToBase64String(array, Base64FormattingOptions.None));
            return Normalize(s, false);
        }

        public static byte[] DeNormalizeByteArray(string concatenatedParameters, ref int index)
        {
            var asString = DeNormalize(concatenatedParameters, ref index, false);
            // A null array, an empty array and text that is not valid base64 all come back as
            // null.
            if (string.IsNullOrWhiteSpace(asString))
            {
                return null;
            }
            try
            {
                return Convert.FromBase64String(asString);
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
