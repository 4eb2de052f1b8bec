/*
 * Imports X.509 certificates into a personal certificate store, looks them up or removes them by
 * thumbprint, and builds new RSA certificates with BouncyCastle. Both EnsureCertificate overloads
 * try the LocalMachine My store first, fall back to CurrentUser, report a certificate already
 * present under the same thumbprint, and otherwise add it; after adding to LocalMachine a
 * certificate with a private key, they load a platform assembly by reflection and call its
 * key-security method. The two Create methods sign a certificate, pack it with its new private key
 * through ToPfxWithKey, reload that blob as an X509Certificate2 with persisted exportable keys,
 * optionally add it to a caller's store and pass the private key to a caller's callback. No state
 * is kept between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace Universal.Crypto
{
    public static class CertificateManager
    {
        /// <summary>
        /// Both constants go into the CspParameters built by the two Create methods, as
        /// ProviderType and KeyNumber.
        /// </summary>
        public const int UsedCryptoProviderType = 24;
        public const int FlagAtKeyexchange = 0x00000001;

        /// <summary>
        /// imports the provided certificate
        /// ensure that either LocalMachine or CurrentUser store can be managed
        /// </summary>
        public static CertificateHandlingInformation EnsureCertificate(X509Certificate2 certificate)
        {
            // CertificateWasCreated stays false unless the add path further down is reached.
            var information = new CertificateHandlingInformation();

            // If opening LocalMachine throws any of the three caught exceptions, the CurrentUser
            // My store is opened instead; that second Open is not guarded, so its failure reaches
            // the caller.
            var certificateStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            try
            {
                certificateStore.Open(OpenFlags.ReadWrite);
            }
            catch (ArgumentException)
            {
                certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certificateStore.Open(OpenFlags.ReadWrite);
            }
            catch (System.Security.SecurityException)
            {
                certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certificateStore.Open(OpenFlags.ReadWrite);
            }
            catch (CryptographicException)
            {
                certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certificateStore.Open(OpenFlags.ReadWrite);
            }

            // A null thumbprint skips the lookup and goes straight to adding the certificate.
            if (certificate.Thumbprint != null)
            {
                // validOnly is false, so an expired or untrusted certificate with the same
                // thumbprint still counts as present.
                var existingCerts = certificateStore.Certificates
                    .Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false);

                if (existingCerts.Count > 0)
                {
                    // Only the first match is used, and the result reports that stored copy's
                    // private-key flag rather than the argument's.
                    var existingCert = existingCerts[0];

                    certificateStore.Close();

                    information.ThumbPrint = existingCert.Thumbprint;
                    information.PrivateKeyAvailable = existingCert.HasPrivateKey;

                    return information;
                }
            }

            information.CertificateWasCreated = true;

            certificateStore.Add(certificate);
            // The store is closed before the reflection call, but its Location is still read below
            // to decide whether that call happens.
            certificateStore.Close();

            //this is the call to the function in Windows or Linux fw which knows exactly what to do with it:
            if (certificateStore.Location == StoreLocation.LocalMachine && certificate.HasPrivateKey)
            {
                // Unix and MacOSX load the assembly named "Linux"; every other platform value,
                // Xbox included, loads "Windows". GetType is called with throwOnError and
                // ignoreCase both true, so a missing type throws here.
                var os = Environment.OSVersion.Platform;

                Type certSecurityType;
                switch (os)
                {
                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                        var linux = Assembly.Load("Linux");
                        certSecurityType = linux.GetType("Universal.Linux.CertificateSecurity", true, true);
                        break;
                    case PlatformID.Xbox:
                    default:
                        var windows = Assembly.Load("Windows");
                        certSecurityType = windows.GetType("Universal.Windows.CertificateSecurity", true, true);
                        break;
                }

                // Delegate.CreateDelegate(Type, MethodInfo) binds this as a static method, so the
                // target must be a public static method taking an RSACryptoServiceProvider and an
                // IEnumerable<string>.
                MethodInfo methodInfo = certSecurityType.GetMethod("AddCertificateKeySecurityPublic");

                //Convert it into a delegate
                var castedMethodInfo = (Action<RSACryptoServiceProvider, IEnumerable<string>>)Delegate.CreateDelegate(typeof(Action<RSACryptoServiceProvider, IEnumerable<string>>), methodInfo);

                // The cast throws InvalidCastException if the certificate's private key is not an
                // RSACryptoServiceProvider; null is passed as the second argument.
                castedMethodInfo((RSACryptoServiceProvider)certificate.PrivateKey, null);
            }

            information.ThumbPrint = certificate.Thumbprint;
            information.PrivateKeyAvailable = certificate.HasPrivateKey;

            return information;
        }

        /// <summary>
        /// imports the certificate from the provided binary data and the provided exportable password
        /// ensure that either LocalMachine or CurrentUser store can be managed
        /// </summary>
        /// <param name="rawData">binary content for importation resp. certificate</param>
        /// <param name="password">password of the certificate</param>
        /// <param name="validatePrivateKeyContained">if true, an exception is throw if there is no private key contained within the certificate</param>
        public static CertificateHandlingInformation EnsureCertificate(byte[] rawData, string password, bool validatePrivateKeyContained)
        {
            var information = new CertificateHandlingInformation();

            // Exportable lets the key be exported later; PersistKeySet keeps the imported key in
            // the key store after this X509Certificate2 is gone.
            var keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

            X509Store certificateStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);

            try
            {
                certificateStore.Open(OpenFlags.ReadWrite);
            }
            catch (ArgumentException)
            {
                certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certificateStore.Open(OpenFlags.ReadWrite);
            }
            catch (System.Security.SecurityException)
            {
                certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certificateStore.Open(OpenFlags.ReadWrite);
            }
            catch (CryptographicException)
            {
                certificateStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                certificateStore.Open(OpenFlags.ReadWrite);
            }

            // MachineKeySet is added only when the machine store opened, so the key is stored at
            // the same level as the certificate.
            if (certificateStore.Location == StoreLocation.LocalMachine)
            {
                keyStorageFlags = keyStorageFlags | X509KeyStorageFlags.MachineKeySet;
            }

            // The blob is parsed with these flags before the duplicate check, so the key import
            // happens whether or not the certificate is later added.
            var certificateToAssign = new X509Certificate2(rawData, password, keyStorageFlags);

            // A certificate without a private key only throws when validatePrivateKeyContained is
            // true; otherwise it is still stored and PrivateKeyAvailable ends up false.
            if (certificateToAssign.HasPrivateKey == false)
            {
                if (validatePrivateKeyContained)
                {
                    throw new ArgumentException("sorry, not private key in the provided rawData");
                }
            }

            information.PrivateKeyAvailable = certificateToAssign.HasPrivateKey;

            if (certificateToAssign.Thumbprint != null)
            {
                var existingCerts = certificateStore.Certificates
                    .Find(X509FindType.FindByThumbprint, certificateToAssign.Thumbprint, false);

                if (existingCerts.Count > 0)
                {
                    // On a match the stored copy is not consulted; the result describes the
                    // freshly loaded certificate, which has the same thumbprint.
                    certificateStore.Close();

                    information.ThumbPrint = certificateToAssign.Thumbprint;
                    information.PrivateKeyAvailable = certificateToAssign.HasPrivateKey;

                    return information;
                }
            }

            // Only reached when the thumbprint is null or not yet in the store.
            information.CertificateWasCreated = true;

            certificateStore.Add(certificateToAssign);
            certificateStore.Close();

            //this is the call to the function in Windows or Linux fw which knows exactly what to do with it:
            if (certificateStore.Location == StoreLocation.LocalMachine && certificateToAssign.HasPrivateKey)
            {
                // Same platform dispatch as in the other overload: Unix and MacOSX load "Linux",
                // every other value loads "Windows".
                var os = Environment.OSVersion.Platform;

                Type certSecurityType;
                switch (os)
                {
                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                        var linux = Assembly.Load("Linux");
                        certSecurityType = linux.GetType("Universal.Linux.CertificateSecurity", true, true);
                        break;
                    case PlatformID.Xbox:
                    default:
                        var windows = Assembly.Load("Windows");
                        certSecurityType = windows.GetType("Universal.Windows.CertificateSecurity", true, true);
                        break;
                }

                MethodInfo methodInfo = certSecurityType.GetMethod("AddCertificateKeySecurityPublic");

                //Convert it into a delegate
                var castedMethodInfo = (Action<RSACryptoServiceProvider, IEnumerable<string>>)Delegate.CreateDelegate(typeof(Action<RSACryptoServiceProvider, IEnumerable<string>>), methodInfo);

                //Run it
                castedMethodInfo((RSACryptoServiceProvider)certificateToAssign.PrivateKey, null);
            }

            information.PrivateKeyAvailable = certificateToAssign.HasPrivateKey;
            information.ThumbPrint = certificateToAssign.Thumbprint;

            return information;
        }

        /// <summary>
        /// Removes every certificate with the given thumbprint from every combination of
        /// StoreLocation and StoreName value. A store that throws SecurityException or
        /// CryptographicException on opening is skipped; a thumbprint with no match removes nothing
        /// and raises nothing.
        /// </summary>
        public static void DestroyCertificate(string thumbprint)
        {
            foreach (StoreLocation location in Enum.GetValues(typeof(StoreLocation)))
            {
                foreach (StoreName name in Enum.GetValues(typeof(StoreName)))
                {
                    var store = new X509Store(name, location);

                    try
                    {
                        store.Open(OpenFlags.ReadWrite);
                    }
                    catch (System.Security.SecurityException)
                    {
                        continue;
                    }
                    catch (CryptographicException)
                    {
                        continue;
                    }

                    try
                    {
                        var certificatesForRemoval = store.Certificates
                            .Find(X509FindType.FindByThumbprint, thumbprint, false);
                        foreach (var certificate in certificatesForRemoval)
                        {
                            store.Remove(certificate);
                        }
                    }
                    finally
                    {
                        // Runs even when Find or Remove throws, so each store opened here is
                        // closed again.
                        store.Close();
                    }
                }
            }
        }

        /// <summary>
        /// creates a Ssl compatible client certificate
        /// </summary>
        /// <param name="issuer">required, the issuing certificate including its private key</param>
        /// <param name="x500Cn">e.g. "CN=ClientCN"</param>
        /// <param name="x500O">e.g. "O=MELTARO"</param>
        /// <param name="startTime">the client certificate's lifetime start time (valid since)</param>
        /// <param name="endTime">the client certificate's lifetime end time (valid until)</param>
        /// <param name="optionalStore">the place where to store the just created certificate</param>
        /// <param name="keyLength">the maximum key size usable for application layer signature</param>
        /// <param name="useMachineKeyStore"></param>
        /// <param name="setupKeySecurity">the keysecurity to be set up, provide "SecurityManager.SetupKeySecurityCompany"</param>
        /// <returns></returns>
        public static X509Certificate2 CreateClientSslCertificate(X509Certificate2 issuer,
            string x500Cn,
            string x500O,
            DateTime startTime, DateTime endTime,
            X509Store optionalStore,
            bool useMachineKeyStore,
            int keyLength,
            Action<RSACryptoServiceProvider> setupKeySecurity)
        {
            if (issuer == null)
            {
                throw new ArgumentNullException(nameof(issuer));
            }

            // The issuer is converted to BouncyCastle form only to derive the
            // AuthorityKeyIdentifier extension below.
            var issuerCert = DotNetUtilities.FromX509Certificate(issuer);

            var kpgen = new RsaKeyPairGenerator();
            // keyLength is the RSA modulus size in bits; randomness comes from the platform
            // generator wrapped by CryptoApiRandomGenerator.
            kpgen.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), keyLength));

            X509V3CertificateGenerator certificateGenerator;

            RSAParameters rsaParams;

            AsymmetricCipherKeyPair kp;

            Org.BouncyCastle.X509.X509Certificate bouncyX509Certificate;

            RSACryptoServiceProvider rsaCsp;

            // Each pass generates a key pair, signs a certificate for it and tries to import the
            // private key into the CSP; only a CryptographicException from ImportParameters starts
            // another pass, and any other exception leaves the method.
            while (true)
            {
                kp = kpgen.GenerateKeyPair();

                var privkey = kp.Private as RsaPrivateCrtKeyParameters;

                rsaParams = DotNetUtilities.ToRSAParameters(privkey);

                certificateGenerator = new X509V3CertificateGenerator();

                // The serial is the current local tick count written as invariant decimal digits,
                // so it changes with each 100-nanosecond tick.
                certificateGenerator.SetSerialNumber(new BigInteger(DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture)));
                // The true flag makes BouncyCastle reverse the component order of the .NET Subject
                // string while parsing it as the issuer name.
                certificateGenerator.SetIssuerDN(new X509Name(true, issuer.Subject));
                certificateGenerator.SetNotBefore(startTime);
                certificateGenerator.SetNotAfter(endTime);

                //using O:
                var vAttrs = new Hashtable
                                 {
                                     { X509Name.CN, x500Cn }, 
                                     { X509Name.O, x500O }
                                 };

                // The list fixes the subject order as CN then O; the Hashtable only supplies the
                // values and has no order.
                IList vOrd = new ArrayList
                                 {
                                     X509Name.CN, 
                                     X509Name.O
                                 };

                certificateGenerator.SetSubjectDN(new X509Name(vOrd, vAttrs));

                // Both extensions are added as non-critical; the extended key usage allows client
                // authentication only.
                certificateGenerator.AddExtension(
                    X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(issuerCert));

                certificateGenerator.AddExtension(
                    X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(new[] { KeyPurposeID.IdKPClientAuth }));

                // The certificate is signed with SHA-256 and the issuer's RSA private key, which
                // therefore must be accessible through issuer.PrivateKey.
                certificateGenerator.SetSignatureAlgorithm("sha256WithRSA");

                certificateGenerator.SetPublicKey(kp.Public);

                var issuerKeyPair = DotNetUtilities.GetKeyPair(issuer.PrivateKey);

                bouncyX509Certificate = certificateGenerator.Generate(issuerKeyPair.Private);

                // Both Create methods use the same container name and key number, so each call
                // imports its key into the same named container.
                var cspParams = new CspParameters
                    {
                        KeyContainerName = "MELTARO DALDEVEX Key Container",
                        KeyNumber = FlagAtKeyexchange,
                        ProviderType = UsedCryptoProviderType
                    };

                if (useMachineKeyStore)
                {
                    cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
                }

                // The CSP is opened at keyLength bits before the generated parameters are imported
                // into it.
                rsaCsp = new RSACryptoServiceProvider(keyLength, cspParams);
                try
                {
                    rsaCsp.ImportParameters(rsaParams);
                }
                catch (CryptographicException)
                {
                    // the generated key could not be imported, try again with a new one
                    continue;
                }

                break;
            }

            // Keeps the imported key in the named container after rsaCsp is no longer used.
            rsaCsp.PersistKeyInCsp = true;

            // the pfx carries the private key: Mono cannot set X509Certificate2.PrivateKey, and its CopyWithPrivateKey
            // loses the key of some certificates
            var rawCertData = ToPfxWithKey(bouncyX509Certificate, kp.Private, "password");

            // MachineKeySet follows useMachineKeyStore, not the location of optionalStore.
            var keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

            if (useMachineKeyStore)
            {
                keyStorageFlags |= X509KeyStorageFlags.MachineKeySet;
            }

            // Reloading the PKCS#12 blob gives the returned certificate its private key, using the
            // same password ToPfxWithKey wrote it with.
            var retval = new X509Certificate2(rawCertData, "password", keyStorageFlags);
            if (optionalStore != null)
            {
                // The store is opened ReadWrite and closed again around the add, so it is expected
                // to arrive closed.
                optionalStore.Open(OpenFlags.ReadWrite);
                optionalStore.Add(retval);
                optionalStore.Close();
            }

            // With a null callback no key security is set up; otherwise the callback gets the
            // returned certificate's private key cast to RSACryptoServiceProvider.
            setupKeySecurity?.Invoke((RSACryptoServiceProvider)retval.PrivateKey);

            return retval;
        }

        /// <summary>
        /// creates a certificate
        /// </summary>
        /// <param name="issuer">optional, can be null - otherwise it will self sign</param>
        /// <param name="x500Cn">e.g. "CN=ClientCN"</param>
        /// <param name="x500O">e.g. "O=MELTARO"</param>
        /// <param name="startTime">the client certificate's lifetime start time (valid since)</param>
        /// <param name="endTime">the client certificate's lifetime end time (valid until)</param>
        /// <param name="optionalStore">the place where to store the just created certificate</param>
        /// <param name="keyLength">the maximum key size usable for application layer signature</param>
        /// <param name="useMachineKeyStore"></param>
        /// <param name="setupKeySecurity">the keysecurity to be set up, provide "SecurityManager.SetupKeySecurityCompany"</param>
        /// <returns></returns>
        public static X509Certificate2 CreateCompanyCertificate(X509Certificate2 issuer,
            string x500Cn, string x500O,
            DateTime startTime, DateTime endTime,
            X509Store optionalStore,
            bool useMachineKeyStore, SupportedKeyLength keyLength,
            Action<RSACryptoServiceProvider> setupKeySecurity)
        {
            // Only x500Cn is required; a null x500O simply leaves O out of the subject.
            if (x500Cn == null)
            {
                throw new ArgumentNullException(nameof(x500Cn));
            }

            var certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetSerialNumber(new BigInteger(DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture)));

            // With an issuer, the issuer name and AuthorityKeyIdentifier come from it; without
            // one, the issuer name is set to the subject further down and the certificate signs
            // itself.
            if (issuer != null)
            {
                var issuerCert = DotNetUtilities.FromX509Certificate(issuer);
                certificateGenerator.SetIssuerDN(new X509Name(true, issuer.Subject));

                certificateGenerator.AddExtension(
                        X509Extensions.AuthorityKeyIdentifier, false, new AuthorityKeyIdentifierStructure(issuerCert));
            }

            // Generating Random Numbers
            var keyRsaGenerator = new RsaKeyPairGenerator();
            // The enum values are bit counts cast directly, e.g. TwoThousand gives a 2048-bit key.
            keyRsaGenerator.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), (int) keyLength));
            var keyPair = keyRsaGenerator.GenerateKeyPair();

            certificateGenerator.SetNotBefore(startTime);
            certificateGenerator.SetNotAfter(endTime);

            // With x500O null the subject holds only CN; otherwise it holds CN followed by O.
            var attrs = new Hashtable { { X509Name.CN, x500Cn } };
            if (x500O != null)
            {
                attrs[X509Name.O] = x500O;
            }

            //using O:
            IList vOrd = new ArrayList { X509Name.CN };
            if (x500O != null)
            {
                vOrd.Add(X509Name.O);
            }

            var subjectDn = new X509Name(vOrd, attrs);
            certificateGenerator.SetSubjectDN(subjectDn);
            if (issuer == null)
            {
                // self-signed: the issuer is the subject
                certificateGenerator.SetIssuerDN(subjectDn);
            }

            certificateGenerator.SetSignatureAlgorithm("sha256WithRSA");
            certificateGenerator.SetPublicKey(keyPair.Public);

            AsymmetricKeyParameter privateKeyToUse;
            // The issuer's private key signs when an issuer is given, otherwise the new key pair's
            // own private key does.
            if (issuer != null)
            {
                var issuerKeyPair = DotNetUtilities.GetKeyPair(issuer.PrivateKey);
                privateKeyToUse = issuerKeyPair.Private;
            }
            else
            {
                privateKeyToUse = keyPair.Private;
            }

            var bouncyX509Certificate = certificateGenerator.Generate(privateKeyToUse);

            // Unlike the client method there is no retry: if ImportParameters below throws, the
            // exception leaves this method.
            var privkey = keyPair.Private as RsaPrivateCrtKeyParameters;

            var rsaParams = DotNetUtilities.ToRSAParameters(privkey);

            var cspParams = new CspParameters
            {
                KeyContainerName = "MELTARO DALDEVEX Key Container",
                KeyNumber = FlagAtKeyexchange,
                ProviderType = UsedCryptoProviderType
            };

            if (useMachineKeyStore)
            {
                cspParams.Flags = CspProviderFlags.UseMachineKeyStore;
            }

            // Container, key number and machine-store flag match CreateClientSslCertificate, so
            // keys from both methods land in the same named container.
            var rsaCsp = new RSACryptoServiceProvider((int)keyLength, cspParams);
            rsaCsp.ImportParameters(rsaParams);

            rsaCsp.PersistKeyInCsp = true;

            // The blob is reloaded with the same password and with MachineKeySet only when
            // useMachineKeyStore is true.
            var rawCertData = ToPfxWithKey(bouncyX509Certificate, keyPair.Private, "password");

            var keyStorageFlags = X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet;

            if (useMachineKeyStore)
            {
                keyStorageFlags |= X509KeyStorageFlags.MachineKeySet;
            }

            var retval = new X509Certificate2(rawCertData, "password", keyStorageFlags);
            if (optionalStore != null)
            {
                optionalStore.Open(OpenFlags.ReadWrite);
                optionalStore.Add(retval);
                optionalStore.Close();
            }

            setupKeySecurity?.Invoke((RSACryptoServiceProvider)retval.PrivateKey);

            return retval;
        }

        /// <summary>
        /// Builds a PKCS#12 store with one key entry under the alias "key", holding the private key
        /// and a chain of just this certificate, and serialises it protected by the given password;
        /// callers must load it with that same password.
        /// </summary>
        private static byte[] ToPfxWithKey(Org.BouncyCastle.X509.X509Certificate certificate, AsymmetricKeyParameter privateKey, string password)
        {
            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry("key", new AsymmetricKeyEntry(privateKey), new[] { new X509CertificateEntry(certificate) });
            using (var ms = new MemoryStream())
            {
                pkcs12.Save(ms, password.ToCharArray(), new SecureRandom());
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Each value is the key size in bits and is cast straight to int for key generation and
        /// the CSP.
        /// </summary>
        public enum SupportedKeyLength
        {
            Nothing = 0,
            OneThousand = 1024,
            TwoThousand = 2048,
            FourThousand = 4096,
            EightThousand = 8192
        }

        /// <summary>
        /// returns null if the certificate could not be found in the LocalMachine and CurrentUser stores
        /// </summary>
        /// <param name="thumbprint"></param>
        public static X509Certificate2 FindByThumbprint(string thumbprint)
        {
            // Searches each StoreName in enum order, CurrentUser before LocalMachine for each, and
            // returns the first certificate whose thumbprint matches, or null after all pairs are
            // checked. Open is not guarded, so a store that cannot be opened throws out of this
            // method.
            foreach (StoreName name in Enum.GetValues(typeof(StoreName)))
            {
                foreach (StoreLocation location in Enum.GetValues(typeof(StoreLocation)))
                {
                    var certificateStore = new X509Store(name, location);
                    certificateStore.Open(OpenFlags.ReadOnly);
                    var existingCerts = certificateStore.Certificates
                        .Find(X509FindType.FindByThumbprint, thumbprint, false);

                    if (existingCerts.Count > 0)
                    {
                        var existingCert = existingCerts[0];

                        certificateStore.Close();

                        return existingCert;
                    }

                    certificateStore.Close();
                }
            }

            return null;
        }
    }
}
