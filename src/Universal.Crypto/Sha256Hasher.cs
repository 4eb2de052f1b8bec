/*
 * Unkeyed SHA-256 through IHasher: ComputeHash returns a 32-byte digest and Key is always null.
 * Disposal releases the SHA256 instance.
 */
using System.Security.Cryptography;
using Universal.Common;

namespace Universal.Crypto
{
    public class Sha256Hasher : DisposableBase, IHasher
    {
        private readonly SHA256 _hasher = new SHA256Managed();

        public byte[] ComputeHash(byte[] data)
        {
            return _hasher.ComputeHash(data);
        }

        public byte[] Key
        {
            get
            {
                return null;
            }
        }

        protected override void DisposeManaged()
        {
            _hasher.Dispose();
        }
    }
}
