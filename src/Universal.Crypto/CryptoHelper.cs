/*
 * Runs an IEncrypter or IDecrypter over a byte array while leaving a leading header of
 * skipStartingBytes bytes unchanged, taking a nonce from the generator on every call. Decryption
 * only matches encryption when the generator returns the same nonce both times, as
 * MeltaroConstantIV does. Null content gives null, and a null encrypter or decrypter returns the
 * input unchanged.
 */
using System;

namespace Universal.Crypto
{
    public static class CryptoHelper
    {
        /// <summary>
        /// The generator is checked only after the content and encrypter, so a null generator
        /// throws only when there is something to encrypt; Decrypt checks it first.
        /// </summary>
        public static byte[] Encrypt(IInitializationVectorGenerator ivGenerator, IEncrypter encrypter, byte[] binaryContent, int skipStartingBytes)
        {
            if (binaryContent == null)
            {
                return null;
            }

            if (encrypter == null)
            {
                return binaryContent;
            }

            if (ivGenerator == null)
            {
                throw new ArgumentNullException(nameof(ivGenerator));
            }

            var nonce = ivGenerator.Generate();

            // Example: 10 bytes with skip 4 encrypt bytes 4 to 9 and return the first 4 bytes
            // followed by the ciphertext; a skip of 0, a negative skip or one past the length
            // encrypts the whole array, and a skip equal to the length encrypts an empty array.
            if (skipStartingBytes > 0 && skipStartingBytes <= binaryContent.Length)
            {
                var toBeHandled = new byte[binaryContent.Length - skipStartingBytes];

                Array.Copy(binaryContent, skipStartingBytes, toBeHandled, 0, toBeHandled.Length);

                var encrypted = encrypter.Encrypt(toBeHandled, nonce);

                var concatenated = new byte[skipStartingBytes + encrypted.Length];

                Array.Copy(binaryContent, 0, concatenated, 0, skipStartingBytes);
                Array.Copy(encrypted, 0, concatenated, skipStartingBytes, encrypted.Length);

                return concatenated;
            }

            return encrypter.Encrypt(binaryContent, nonce);
        }

        public static byte[] Decrypt(IInitializationVectorGenerator ivGenerator, IDecrypter decrypter, byte[] encrypted, int skipStartingBytes)
        {
            if (ivGenerator == null)
            {
                throw new ArgumentNullException(nameof(ivGenerator));
            }

            if (encrypted == null)
            {
                return null;
            }

            if (decrypter == null)
            {
                return encrypted;
            }

            var nonce = ivGenerator.Generate();

            // Same header handling as Encrypt, so the skip value must match the one used for
            // encryption.
            if (skipStartingBytes > 0 && skipStartingBytes <= encrypted.Length)
            {
                var toBeHandled = new byte[encrypted.Length - skipStartingBytes];

                Array.Copy(encrypted, skipStartingBytes, toBeHandled, 0, toBeHandled.Length);

                var decrypted = decrypter.Decrypt(toBeHandled, nonce);

                var concatenated = new byte[skipStartingBytes + decrypted.Length];

                Array.Copy(encrypted, 0, concatenated, 0, skipStartingBytes);
                Array.Copy(decrypted, 0, concatenated, skipStartingBytes, decrypted.Length);

                return concatenated;
            }

            return decrypter.Decrypt(encrypted, nonce);
        }
    }
}
