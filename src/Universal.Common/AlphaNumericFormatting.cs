/*
 * Converts between integers 0..33 and the characters of a 34-symbol code of digits and upper-case
 * letters, and between digit characters and 0..9; input outside these ranges throws instead of
 * wrapping.
 */
using System;

namespace Universal.Common
{
    /// <summary>
    /// The base-34 code of digits and upper case letters without I and O (0-9 = 0..9, A = 10 ... Z = 33)
    /// </summary>
    public static class AlphaNumericFormatting
    {
        private const string CodeChars = "0123456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        public static char CodeChar(int value)
        {
            if (value < 0 || value >= CodeChars.Length)
            {
                throw new ArgumentOutOfRangeException("value");
            }
            return CodeChars[value];
        }

        public static int CodedAlphaNumCharToInt(char c)
        {
            // ToUpperInvariant makes decoding case-insensitive, so 'a' and 'A' both give 10, while
            // 'i' becomes 'I', which the table lacks, and throws.
            int value = CodeChars.IndexOf(char.ToUpperInvariant(c));
            if (value < 0)
            {
                throw new ArgumentException("invalid coded character '" + c + "'", "c");
            }
            return value;
        }

        public static int CodedNumCharToInt(char c)
        {
            // Only ASCII '0'..'9' pass; other Unicode digits are rejected.
            if (c < '0' || c > '9')
            {
                throw new ArgumentException("invalid coded digit '" + c + "'", "c");
            }
            return c - '0';
        }
    }
}
