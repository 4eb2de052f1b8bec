/*
 * Derives a 13-byte IV by hashing the 4 BitConverter bytes of the sequence number (machine byte
 * order) with the given hasher. It keeps the first 13 digest bytes; a shorter digest leaves
 * trailing zeros.
 */
using System;

namespace Universal.Crypto
{
    public class HashedSequenceNumberIV : IInitializationVectorGenerator
    {
        private readonly IHasher _hasher;
        private readonly int _sequenceNumber;

        public HashedSequenceNumberIV(IHasher hasher, int sequenceNumber)
        {
            _hasher = hasher;
            _sequenceNumber = sequenceNumber;
        }

        public byte[] Generate()
        {
            var transport = BitConverter.GetBytes(_sequenceNumber);
            var hashedTransport = _hasher.ComputeHash(transport);

            var iv = new byte[13];
            Array.Copy(hashedTransport, iv, Math.Min(hashedTransport.Length, iv.Length));

            return iv;
        }
    }
}
