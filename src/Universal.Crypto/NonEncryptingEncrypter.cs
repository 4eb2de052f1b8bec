/*
 * A pass-through IEncrypter and IDecrypter that ignores the nonce and returns a fresh copy of the
 * input, or null for null input. Changing the result never affects the argument.
 */
using System;

namespace Universal.Crypto
{
    public class NonEncryptingEncrypter : IEncrypter, IDecrypter
    {
        public byte[] Encrypt(byte[] binaryContent, byte[] nonce)
        {
            if (binaryContent == null)
            {
                return null;
            }
            var encrypted = new byte[binaryContent.Length];
            binaryContent.CopyTo(encrypted, 0);
            return encrypted;
        }

        public byte[] Decrypt(byte[] binaryContent, byte[] nonce)
        {
            if (binaryContent == null)
            {
                return null;
            }
            var decrypted = new byte[binaryContent.Length];
            binaryContent.CopyTo(decrypted, 0);
            return decrypted;
        }
    }
}
