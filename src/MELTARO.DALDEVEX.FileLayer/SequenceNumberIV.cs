/*
 * Turns an integer sequence number into a 13-byte initialization vector by hashing the number's
 * BitConverter bytes with the supplied hasher and keeping the leading hash bytes, so equal numbers
 * give equal vectors.
 */
using System;
using System.Linq;
using System.Text;
using Universal.Crypto;
using Universal.Common.Serialization;
using System.Security.Cryptography;

namespace MELTARO.DALDEVEX.FileLayer
{
    public class SequenceNumberIV : IInitializationVectorGenerator
    {
        readonly IHasher _hasher;
        readonly int _sequenceNumber;

        public SequenceNumberIV(IHasher hasher, int sequenceNumber)
        {
            _hasher = hasher;
            _sequenceNumber = sequenceNumber;
        }
        public byte[] Generate()
        {
            var x = System.BitConverter.GetBytes(_sequenceNumber);
            var h = _hasher.ComputeHash(x);

            var iv = new byte[13];
            // If the hash is shorter than 13 bytes, the trailing bytes stay zero.
            Array.Copy(h, iv, Math.Min(h.Length, iv.Length));
            return iv;
        }
    }
}
