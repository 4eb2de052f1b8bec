/*
 * AES-CCM authenticated encryption through BouncyCastle, with a fixed key, a tag length chosen by
 * the caller, no associated data, and a required 13-byte nonce. The IV is validated before the
 * content, so a bad IV throws even when the content is null, while null content alone returns
 * null.
 */
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Universal.Crypto
{
	public class SymmetricAesCcmCrypter : IEncrypter, IDecrypter
	{
		private readonly int _macBitSize;
		private readonly CcmBlockCipher _cipher;
		private readonly KeyParameter _key;

		/// <summary>
		/// macBitSize must be a CCM tag length (32 to 128 bits in steps of 16); other values fail
		/// at Init.
		/// </summary>
		public SymmetricAesCcmCrypter(byte[] key, int macBitSize)
		{
			_macBitSize = macBitSize;

			_cipher = new CcmBlockCipher(new AesFastEngine());
			_key = new KeyParameter(key);
		}

		public byte[] Encrypt(byte[] binaryContent, byte[] iv)
		{
			if (iv == null)
			{
                throw new ArgumentNullException("iv");
			}

            // With a 13-byte nonce, CCM leaves a 2-byte length field, which limits a message to
            // 65,535 bytes.
            if (iv.Length != 13)
            {
                throw new ArgumentException("IV must have a length of 13 Bytes!", "iv");
            }

			if (binaryContent == null)
			{
				return null;
			}

            var parameters = new CcmParameters(_key, _macBitSize, iv, new byte[0] /* association data */);
            _cipher.Init(true, parameters);

			// Ciphertext plus appended tag: 100 bytes with a 64-bit tag give 108.
			var encryptedBytes = new byte[_cipher.GetOutputSize(binaryContent.Length)];
			var length = _cipher.ProcessBytes(binaryContent, 0, binaryContent.Length, encryptedBytes, 0);
			_cipher.DoFinal(encryptedBytes, length);

			return encryptedBytes;
		}

		public byte[] Decrypt(byte[] binaryContent, byte[] iv)
		{
			if (iv == null)
			{
				throw new ArgumentNullException("iv");
			}

            if (iv.Length != 13)
            {
                throw new ArgumentException("IV must have a length of 13 Bytes!", "iv");
            }

			if (binaryContent == null)
			{
				return null;
			}

            var parameters = new AeadParameters(_key, _macBitSize, iv, new byte[0] /* association data */);
            _cipher.Init(false, parameters);

			// The output size is the input minus the tag bytes, so 108 bytes give 100.
			var decryptedBytes = new byte[_cipher.GetOutputSize(binaryContent.Length)];
			var length = _cipher.ProcessBytes(binaryContent, 0, binaryContent.Length, decryptedBytes, 0);
			// DoFinal checks the tag and throws InvalidCipherTextException on a mismatch, so
			// altered data yields no plaintext.
			_cipher.DoFinal(decryptedBytes, length);

			return decryptedBytes;
		}
	}
}
