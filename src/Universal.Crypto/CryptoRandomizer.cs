/*
 * Fills the caller's array in place with cryptographically random bytes, creating and disposing a
 * generator on each call.
 */
using System.Security.Cryptography;

namespace Universal.Crypto
{
    public static class CryptoRandomizer
    {
        public static void NextBytes(byte[] combinedKey)
        {
            using (var randomNumberGenerator = new RNGCryptoServiceProvider())
            {
                randomNumberGenerator.GetBytes(combinedKey);
            }
        }
    }
}
