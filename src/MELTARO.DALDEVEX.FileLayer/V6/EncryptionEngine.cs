/*
 * Pairs an initialization-vector generator with an encrypter as two settable properties.
 */
using System;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V6
{
    [Obsolete]
    public class EncryptionEngine
    {
        public IInitializationVectorGenerator IVGenerator { get; set; }
        public IEncrypter Encrypter { get; set; }
    }
}
