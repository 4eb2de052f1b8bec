/*
 * Implements IInitializationVectorGenerator by returning a new 13-byte array with the same fixed
 * contents on every call, so CryptoHelper gets an identical nonce for encryption and decryption.
 * Because each call returns a fresh array, a caller that changes the returned bytes does not
 * affect later calls.
 */
namespace Universal.Crypto
{
    public class MeltaroConstantIV : IInitializationVectorGenerator
    {
        /// <summary>
        /// returns "efstaefstaefs" as ascii characters
        /// </summary>
        /// <returns></returns>
        public byte[] Generate()
        {
            return new byte[13]
                             {
                                 0x65, //e
                                 0x66, //f
                                 0x73, //s
                                 0x74, //t
                                 0x61, //a
                                 0x65,
                                 0x66,
                                  0x73,
                                 0x74,
                                 0x61,
                                 0x65,
                                 0x66,
                                  0x73
                             };
        }
    }
}
