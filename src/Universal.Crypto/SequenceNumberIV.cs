/*
 * Builds a 13-byte IV from the 4 BitConverter bytes of the sequence number (machine byte order)
 * followed by nine zero bytes. On a little-endian machine, 1 gives 01 00 00 00 and then the zeros.
 */
using System;

namespace Universal.Crypto
{
    public class SequenceNumberIV : IInitializationVectorGenerator
    {
        private readonly int _sequenceNumber;

        public SequenceNumberIV(int sequenceNumber)
        {
            _sequenceNumber = sequenceNumber;
        }

        public byte[] Generate()
        {
            var transport = BitConverter.GetBytes(_sequenceNumber);

            var iv = new byte[13];
            Array.Copy(transport, iv, transport.Length);

            return iv;
        }
    }
}
