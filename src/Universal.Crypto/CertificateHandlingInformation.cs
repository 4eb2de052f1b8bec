namespace Universal.Crypto
{
    /// <summary>
    /// information regarding the operation that has been performed
    /// </summary>
    public class CertificateHandlingInformation
    {
        /// <summary>
        /// true, if the provided certificate was not found in the certificate store and has been imported
        /// </summary>
        public bool CertificateWasCreated { get; set; }

        /// <summary>
        /// thumbprint of the added/imported (or found) certificate
        /// </summary>
        public string ThumbPrint { get; set; }

        /// <summary>
        /// true, if the certificate contains a private key
        /// </summary>
        public bool PrivateKeyAvailable { get; set; }
    }
}
