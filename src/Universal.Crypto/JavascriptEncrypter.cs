/*
 * Encrypts and decrypts with AES in CBC mode with PKCS#7 padding through BouncyCastle, using a key
 * fixed at construction and the nonce as IV. One cipher object is kept and reinitialised on every
 * call, so each call's direction and IV come only from that call's Init.
 */
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;

namespace Universal.Crypto
{
    public class JavascriptEncrypter : IEncrypter, IDecrypter
    {
        private readonly PaddedBufferedBlockCipher _cipher;
        private readonly KeyParameter _key;

        /// <summary>
        /// The key must be an AES length (16, 24 or 32 bytes) and the nonce a 16-byte CBC IV; other
        /// sizes fail when Init runs.
        /// </summary>
        public JavascriptEncrypter(byte[] key)
        {
            _cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesEngine()), new Pkcs7Padding());
            _key = new KeyParameter(key);
        }

        public byte[] Encrypt(byte[] binaryContent, byte[] nonce)
        {
            if (binaryContent == null)
            {
                throw new ArgumentNullException("binaryContent");
            }

            var parameters = new ParametersWithIV(_key, nonce);
            _cipher.Init(true, parameters);

            // PKCS#7 always adds padding, so the output rounds up to the next full block: 20 bytes
            // give 32, and 16 bytes also give 32.
            var encryptedBytes = new byte[_cipher.GetOutputSize(binaryContent.Length)];
            var length = _cipher.ProcessBytes(binaryContent, 0, binaryContent.Length, encryptedBytes, 0);
            // The buffer already has the exact padded size, so DoFinal's byte count is not needed.
            _cipher.DoFinal(encryptedBytes, length);

            return encryptedBytes;
        }

        public byte[] Decrypt(byte[] binaryContent, byte[] nonce)
        {
            if (binaryContent == null)
            {
                throw new ArgumentNullException("binaryContent");
            }

            var parameters = new ParametersWithIV(_key, nonce);
            _cipher.Init(false, parameters);

            // For decryption GetOutputSize is only an upper bound, because the padding length is
            // unknown until DoFinal.
            var encryptedBytes = new byte[_cipher.GetOutputSize(binaryContent.Length)];
            var length = _cipher.ProcessBytes(binaryContent, 0, binaryContent.Length, encryptedBytes, 0);
            // DoFinal checks and removes the padding and returns the bytes it wrote; padding that
            // does not check out throws. A 32-byte ciphertext of a 20-byte plaintext ends with
            // length 20.
            length += _cipher.DoFinal(encryptedBytes, length);
            Array.Resize(ref encryptedBytes, length); // without the padding

            return encryptedBytes;
        }
    }
}
