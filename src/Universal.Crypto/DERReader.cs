/*
 * Turns a Base64 DER public key, as parsed by BouncyCastle's PublicKeyFactory, into an
 * RSACryptoServiceProvider holding only the modulus and exponent. Invalid Base64 throws
 * FormatException, and a key that is not RSA fails the cast.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Universal.Crypto
{
    public static class DERReader
    {
        public static RSACryptoServiceProvider ReadPublicKey(string textWithoutHeaders)
        {
            var PublicKey = Convert.FromBase64String(textWithoutHeaders);

            var keyParameter = (RsaKeyParameters)PublicKeyFactory.CreateKey(PublicKey);

            var parameters = new RSAParameters();

            // ToByteArrayUnsigned leaves out the leading sign byte, giving the plain big-endian
            // magnitudes that RSAParameters expects.
            parameters.Modulus = keyParameter.Modulus.ToByteArrayUnsigned();
            parameters.Exponent = keyParameter.Exponent.ToByteArrayUnsigned();

            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(parameters);

            return rsa;
        }
    }
}
