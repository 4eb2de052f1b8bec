namespace MELTARO.DALDEVEX.Common.Crypto
{
    /// <summary>
    /// Contains constants for different encryption standards.
    /// </summary>
    public enum EncryptionStandardV4
    {
        /// <summary>
        /// Reserved. Do not use.
        /// </summary>
        Nothing = 0,

        /// <summary>
        /// CCM mode.
        /// </summary>
        Ccm1 = 1,

        /// <summary>
        /// CCM without an IV for each block
        /// </summary>
        Ccm2 = 2,

        /// <summary>
        /// Encryption standard CBC.
        /// </summary>
        Cbc = 3
    }
}
