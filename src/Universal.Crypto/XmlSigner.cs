/*
 * Adds and checks enveloped XML-DSig signatures with an X.509 certificate. SignWithCertificate
 * signs a re-parsed copy, so the caller's document stays unchanged, and appends the Signature
 * element under its root. VerifySignature loads the first element named Signature and checks it
 * against the certificate's public key.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Universal.Crypto
{
    public static class XmlSigner
    {
        public static XmlDocument SignWithCertificate(XmlDocument doc, X509Certificate2 certificate)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            // A null XmlResolver keeps parsing of the copy from fetching external DTDs or
            // entities.
            var retValue = new XmlDocument { XmlResolver = null };
            retValue.LoadXml(doc.OuterXml);

            var signedXml = new SignedXml(retValue) { SigningKey = certificate.PrivateKey };

            // An empty Uri references the whole document. The enveloped transform leaves the
            // Signature element out of the digest, so appending it afterwards does not change the
            // digest.
            var reference = new Reference { Uri = "" };
            var env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            signedXml.AddReference(reference);

            signedXml.ComputeSignature();
            var xmlDigitalSignature = signedXml.GetXml();
            if (retValue.DocumentElement != null)
            {
                // GetXml's element belongs to another document, so it must be imported before it
                // can be appended.
                retValue.DocumentElement.AppendChild(retValue.ImportNode(xmlDigitalSignature, true));
            }

            return retValue;
        }

        public static bool VerifySignature(XmlDocument doc, X509Certificate2 certificate)
        {
            if (doc == null)
            {
                throw new ArgumentNullException("doc");
            }
            if (certificate == null)
            {
                throw new ArgumentNullException("certificate");
            }

            var signedXml = new SignedXml(doc);

            var nodeList = doc.GetElementsByTagName("Signature");
            if (nodeList.Count == 0)
            {
                throw new ArgumentException("No Signature found");
            }

            // Only the first element named Signature is loaded; any further signatures are
            // ignored.
            signedXml.LoadXml((XmlElement)nodeList[0]);
            // The true argument checks only the signature value, not the certificate's chain or
            // validity.
            return signedXml.CheckSignature(certificate, true);
        }
    }
}
