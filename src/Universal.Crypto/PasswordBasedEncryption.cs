/*
 * Derives a key from a password with PBKDF2, using BouncyCastle's default generator or the
 * HMAC-SHA256 subclass when useSha256 is set. The salt string is not used as is: its UTF-8 bytes
 * are hashed with SHA-256, and the first 16 bytes of that hash become the PBKDF2 salt, so a salt
 * of any length yields 16 salt bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Universal.Crypto
{
    public static class PasswordBasedEncryption
    {
        public static byte[] CreatePbkdf2Key(string masterPassword, string salt, int keyTransformationRounds, int keyLengthBits, bool useSha256)
        {
            if (masterPassword == null)
            {
                throw new ArgumentNullException("masterPassword");
            }

            // A null salt throws here, from GetBytes.
            var hashingSalt = Encoding.UTF8.GetBytes(salt);

            var hasher = new SHA256Managed();

            var hashedSalt = hasher.ComputeHash(hashingSalt);

            var kdfSalt = new byte[16];
            Array.Copy(hashedSalt, kdfSalt, Math.Min(16, hashedSalt.Length));

            var generator = useSha256 ? new Pkcs5S2ParametersGeneratorSHA256() : new Pkcs5S2ParametersGenerator();

            // PKCS#5 UTF-8 conversion of the password characters; Init must run before key
            // generation.
            var passwordBytes = PbeParametersGenerator.Pkcs5PasswordToUtf8Bytes(masterPassword.ToCharArray());
            generator.Init(passwordBytes, kdfSalt, keyTransformationRounds);

            // keyLengthBits is converted to bytes by dividing by 8, so 256 gives a 32-byte key.
            // The "AES256" name only selects the kind of key parameter that is created.
            var encryptionParameters = (KeyParameter)generator.GenerateDerivedParameters("AES256", keyLengthBits);

            return encryptionParameters.GetKey();
        }
    }
}
