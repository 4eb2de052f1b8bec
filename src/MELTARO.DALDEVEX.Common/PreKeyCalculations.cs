using System;
using System.Text;
using Universal.Common;

namespace MELTARO.DALDEVEX.Common
{
    /// <summary>
    /// Provides basic information and calculations about pre keys.
    /// </summary>
    public static class PreKeyCalculations
    {
        /// <summary>
        /// Creates a pre key for an online transaction.
        /// </summary>
        /// <param name="fn">The fiscal number.</param>
        /// <param name="total">The total of the transaction.</param>
        /// <returns>The pre key.</returns>
        public static string CreatePreKey(string fn, decimal? total)
        {
            // A missing total is hashed as zero, so a null total and a total of 0 give the same
            // pre key.
            if (!total.HasValue)
            {
                total = 0.0m;
            }

            // Math.Abs drops the sign, so totals of 12.50 and -12.50 with the same fiscal number
            // give the same pre key. If fn is null, string concatenation treats it as empty.
            string stripped = fn + DecimalExtensions.ToStrippedString(Math.Abs(total.Value));

            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // SHA-256 always yields 32 bytes, so every pre key has the same length whatever
                // the input size.
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(stripped));
                return Base64Url.ToBase64UrlString(hash);
            }
        }

        /// <summary>
        /// Creates a pre key for an offline transaction. A offline transaction has no total.
        /// </summary>
        /// <param name="fn">The fiscal number.</param>
        /// <returns>The pre key.</returns>
        public static string CreatePreKey(string fn)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Unlike the overload with a total, a null fn reaches Encoding.UTF8.GetBytes,
                // which throws ArgumentNullException.
                var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(fn));
                return Base64Url.ToBase64UrlString(hash);
            }
        }

        /// <summary>
        /// Encrypts a data key using a pre key.
        /// </summary>
        /// <param name="cryptoKey">The crypto key.</param>
        /// <param name="targetFiscalNumber">The target fiscal number (for which is encrypted pre key).</param>
        /// <returns>The encrypted data key.</returns>
        public static byte[] EncryptDataKey(byte[] cryptoKey, string targetFiscalNumber)
        {
            if (cryptoKey == null)
            {
                throw new ArgumentNullException("cryptoKey");
            }

            // calculate masking key
            byte[] maskingKey;
            using (var t = System.Security.Cryptography.SHA256.Create())
            {
                // The "X" prefix makes the mask differ from the SHA-256 of the bare fiscal number.
                // A null target fiscal number hashes just "X".
                maskingKey = t.ComputeHash(Encoding.UTF8.GetBytes("X" + targetFiscalNumber));
            }

            // apply masking to protect against replay attack to other registers
            if (maskingKey.Length != cryptoKey.Length)
            {
                // The mask is 32 bytes, so only a 32-byte crypto key is accepted; any other length
                // returns null rather than throwing.
                return null;
            }

            var dataKey = new byte[maskingKey.Length];
            for (int i = 0; i < maskingKey.Length; i++)
            {
                // XOR is its own inverse, so masking the result again with the same target fiscal
                // number gives back the original key.
                dataKey[i] = (byte)(cryptoKey[i] ^ maskingKey[i]);
            }
            return dataKey;
        }
    }
}
