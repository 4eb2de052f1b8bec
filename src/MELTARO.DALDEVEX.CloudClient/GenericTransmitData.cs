namespace MELTARO.DALDEVEX.CloudClient
{
    /// <summary>
    /// The parts of a register entry handed to the cloud (see ITransmit.T2).
    /// </summary>
    public class GenericTransmitData
    {
        /// <summary>
        /// The public parameters in command line encoding (T2 p).
        /// </summary>
        public string EncodedPublicData { get; set; }

        /// <summary>
        /// The special (control) parameters in JSON encoding (T2 e).
        /// </summary>
        public string EncodedSpecialParameterData { get; set; }

        /// <summary>
        /// The encrypted binary content (T2 b).
        /// </summary>
        public byte[] EncryptedBinaryContent { get; set; }

        /// <summary>
        /// The encrypted data content (T2 d).
        /// </summary>
        public byte[] EncryptedDataContent { get; set; }
    }
}
