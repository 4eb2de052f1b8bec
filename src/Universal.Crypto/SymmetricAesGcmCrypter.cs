/*
 * AES-GCM authenticated encryption through BouncyCastle, with a fixed key, a 128-bit tag and no
 * associated data. The caller supplies the IV. Encrypt appends the 16 tag bytes. Decrypt checks
 * the tag in DoFinal, throwing InvalidCipherTextException if it fails, and returns the plaintext
 * without the tag.
 */
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Universal.Crypto
{
	public class SymmetricAesGcmCrypter : IEncrypter, IDecrypter
	{
		private const int MacBitSize = 128;
		private readonly GcmBlockCipher _cipher;
		private readonly KeyParameter _key;

		public SymmetricAesGcmCrypter(byte[] key)
		{
			_cipher = new GcmBlockCipher(new AesFastEngine());
			_key = new KeyParameter(key);
		}

		public byte[] Encrypt(byte[] binaryContent, byte[] iv)
		{
			if (binaryContent == null)
			{
                throw new ArgumentNullException("binaryContent");
			}

			if (iv == null)
			{
				throw new ArgumentNullException("iv");
			}

			var parameters = new AeadParameters(_key, MacBitSize, iv, null /* associatedText */);
			_cipher.Init(true, parameters);

			// The output is the plaintext plus a 16-byte tag: 100 bytes give 116.
			var encryptedBytes = new byte[_cipher.GetOutputSize(binaryContent.Length)];
			var length = _cipher.ProcessBytes(binaryContent, 0, binaryContent.Length, encryptedBytes, 0);
			_cipher.DoFinal(encryptedBytes, length);

			return encryptedBytes;
		}

		public byte[] Decrypt(byte[] binaryContent, byte[] nonce)
		{
			if (binaryContent == null)
			{
                throw new ArgumentNullException("binaryContent");
			}

			var parameters = new AeadParameters(_key, MacBitSize, nonce, null /* associatedText */);
			_cipher.Init(false, parameters);

			// The output size is the input minus 16 bytes, so 116 gives 100.
			var decryptedBytes = new byte[_cipher.GetOutputSize(binaryContent.Length)];
			var length = _cipher.ProcessBytes(binaryContent, 0, binaryContent.Length, decryptedBytes, 0);
			_cipher.DoFinal(decryptedBytes, length);

			return decryptedBytes;
		}
	}
}
