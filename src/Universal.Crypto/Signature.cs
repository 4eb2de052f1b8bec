/*
 * Signs data with an X.509 certificate's RSA private key as PKCS#1 v1.5 over a SHA-1 digest. In
 * order, it checks the certificate's public-key algorithm, that the private key is an
 * RSACryptoServiceProvider, and that the provider's SignatureAlgorithm names RSA-SHA1, throwing at
 * the first failure. Only after all three checks is the data hashed and signed.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Universal.Crypto
{
    public static class Signature
    {
        public const string OID_SHA1RSA = "1.2.840.113549.1.1.5";
        public const string OID_RSA = "1.2.840.113549.1.1.1";

        public static byte[] CreateSignatureBytes(byte[] dataToSign, X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            // alg is RSAPKCS1-SHA1: the certificate's key must be an RSA key
            if (certificate.PublicKey.Oid.Value != OID_RSA)
            {
                throw new InvalidOperationException(String.Format(
                    CultureInfo.InvariantCulture,
                    "Invalid key algorithm {0}/{1} in certificate {2}. Should be {3}",
                    certificate.PublicKey.Oid.FriendlyName,
                    certificate.PublicKey.Oid.Value,
                    certificate.ToString(),
                    OID_RSA));
            }

            // The as-cast gives null for a missing private key or a key of another type; that null
            // ends in the exception below.
            var rsaCryptoServiceProvider = certificate.PrivateKey as RSACryptoServiceProvider;

            if (rsaCryptoServiceProvider == null)
            {
                throw new InvalidOperationException("No Private Key available for Certificate!");
            }

            // for RSA-signing with SHA1 we need RSACryptoServiceProvider that supports SHA1
            // (only >= .Net 3.5)
            byte[] signature;
            if (rsaCryptoServiceProvider.SignatureAlgorithm == "http://www.w3.org/2000/09/xmldsig#rsa-sha1")
            {
                byte[] hash;
                using (var sha1 = new SHA1Managed())
                {
                    // A null dataToSign throws here, from ComputeHash.
                    hash = sha1.ComputeHash(dataToSign);
                }

                // SignHash takes the 20-byte hash along with the OID of its hash algorithm, which
                // goes into the PKCS#1 structure.
                var oid = CryptoConfig.MapNameToOID("SHA1");
                signature = rsaCryptoServiceProvider.SignHash(hash, oid);
            }
            else
            {
                // This throws a plain Exception, unlike the earlier checks, so a catch for
                // InvalidOperationException does not see it.
                throw new Exception(string.Format("Invalid signature algorithm {0} in certificate {1}.", rsaCryptoServiceProvider.SignatureAlgorithm, certificate.ToString()));
            }
            return signature;
        }
    }
}
