using System.Security.Cryptography;
using Universal.Common;

namespace Universal.Crypto
{
    /// <summary>
    /// class to transform content from plain text to RSA encrypted using OAEP
    /// </summary>
    public class AsymmetricRsaOaepCrypter : IEncrypter, IDecrypter
    {
        /// <summary>
        /// May be null; then both methods return the content unchanged, with no encryption.
        /// </summary>
        private readonly RSACryptoServiceProvider _rsaCryptoServiceProvider;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="rsaCryptoServiceProvider">does not require a private key on encryption</param>
        public AsymmetricRsaOaepCrypter(RSACryptoServiceProvider rsaCryptoServiceProvider)
        {
            _rsaCryptoServiceProvider = rsaCryptoServiceProvider;
        }

        /// <summary>
        /// encrypts the provided binary
        /// </summary>
        /// <param name="binaryContent"></param>
        /// <param name="nonce">ignored</param>
        /// <returns></returns>
        public byte[] Encrypt(byte[] binaryContent, byte[] nonce)
        {
            // Null content stays null in both directions.
            if (binaryContent == null)
            {
                return null;
            }

            if (_rsaCryptoServiceProvider == null)
            {
                return binaryContent;
            }

            // true selects OAEP padding with SHA-1. Input is limited to the key size minus 42
            // bytes, e.g. 214 bytes for a 2048-bit key; longer input throws.
            const bool oaep = true;
            return _rsaCryptoServiceProvider.Encrypt(binaryContent, oaep);
        }

        /// <summary>
        /// decrypts the provided binary
        /// </summary>
        /// <param name="binaryContent"></param>
        /// <param name="nonce">ignored</param>
        /// <returns></returns>
        public byte[] Decrypt(byte[] binaryContent, byte[] nonce)
        {
            if (binaryContent == null)
            {
                return null;
            }

            if (_rsaCryptoServiceProvider == null)
            {
                return binaryContent;
            }

            // Needs the private key; content must come from an OAEP encrypt, not from the v1.5
            // crypter.
            const bool oaep = true;
            return _rsaCryptoServiceProvider.Decrypt(binaryContent, oaep);
        }
    }
}
