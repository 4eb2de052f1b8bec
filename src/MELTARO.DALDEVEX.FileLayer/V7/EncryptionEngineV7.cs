/*
 * Pairs an initialization vector generator with an encrypter, both settable after construction.
 */
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V7
{
    public class EncryptionEngineV7
    {
        public IInitializationVectorGenerator IVGenerator { get; set; }
        public IEncrypter Encrypter { get; set; }

        public EncryptionEngineV7()
        {
        }


    }
}
