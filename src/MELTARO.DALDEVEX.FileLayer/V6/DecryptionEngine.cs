/*
 * Pairs an initialization-vector generator with a decrypter as two settable properties.
 */
using System;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V6
{
    [Obsolete]
    public class DecryptionEngine
    {
        public IInitializationVectorGenerator IVGenerator { get; set; }
        public IDecrypter Decrypter { get; set; }
    }
}
