/*
 * Exposes HMAC-SHA256, keyed by the constructor's bytes, through IHasher. The same key and input
 * always give the same 32-byte tag, and disposal releases the HMAC instance.
 */
using System;
using System.Security.Cryptography;
using Universal.Common;

namespace Universal.Crypto
{
    public class HmacSha256Hasher : DisposableBase, IHasher
    {
        private readonly HMACSHA256 _hasher;

        /// <summary>
        /// The key may be any length, but null is rejected here instead of later inside HMACSHA256.
        /// </summary>
        public HmacSha256Hasher(byte[] modifier)
        {
            if (modifier == null)
            {
                throw new ArgumentNullException("modifier");
            }

            _hasher = new HMACSHA256(modifier);
        }

        public byte[] Key
        {
            get
            {
                return _hasher.Key;
            }
        }

        public byte[] ComputeHash(byte[] data)
        {
            return _hasher.ComputeHash(data);
        }

        protected override void DisposeManaged()
        {
            _hasher.Dispose();
        }
    }
}
