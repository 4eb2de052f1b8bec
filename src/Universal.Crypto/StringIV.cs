/*
 * Builds a 13-byte IV from the UTF-8 bytes of the string, truncating longer strings and
 * zero-padding shorter ones. "abc" gives 61 62 63 followed by ten zero bytes; a null string throws
 * in GetBytes.
 */
using System;

namespace Universal.Crypto
{
    public class StringIV : IInitializationVectorGenerator
    {
        private readonly string _ivString;

        public StringIV(string ivString)
        {
            _ivString = ivString;
        }

        public byte[] Generate()
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(_ivString);

            var iv = new byte[13];
            Array.Copy(bytes, iv, Math.Min(bytes.Length, iv.Length));

            return iv;
        }
    }
}
