/*
 * Pairs a settable IV generator with a settable decrypter; holds no logic.
 */
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V7
{
    public class DecryptionEngineV7
    {
        public IInitializationVectorGenerator IVGenerator { get; set; }
        public IDecrypter Decrypter { get; set; }
    }
}
