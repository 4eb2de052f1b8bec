/*
 * Holds the static settings of a register file as a SignedBase object with XmlSerializer
 * attributes: initialization time, register number, a day limit, two pattern strings, a
 * certificate thumbprint and a company certificate. Instead of one HashData block, it reports
 * seven hash parts, and GetHashPart returns the bytes for each index. Every public setter
 * invalidates the signature. CompanyPublic lazily turns the stored certificate bytes into an RSA
 * provider and caches it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V4
{
    /// <summary>
    ///     Static file information
    /// </summary>
    [Obsolete]
    public class StaticFileHeaderV4 : Universal.Crypto.SignedBase, IStaticFilePropertiesV4
    {
        public const int MaxLength = 20000;

        private DateTimeOffset _registerInit;
        private string _registerNumber;
        private string _ciPattern;
        private string _tnPattern;

        private string _commCertificateThumbprint;
        private byte[] _companyPublicCertificate;
        private int _maxDaysBack;

        /// <summary>
        /// Cache filled by the first successful read of CompanyPublic and never cleared in this
        /// class.
        /// </summary>
        private System.Security.Cryptography.RSACryptoServiceProvider _companyPublicProvider;


        /// <summary>
        /// Must equal the number of cases in GetHashPart: indexes 0 to 6 each return bytes and
        /// anything else throws, so adding a field means extending both.
        /// </summary>
        protected override int? HashParts
        {
            get
            {
                return 7;
            }
        }

        protected override IEnumerable<byte> GetHashPart(int i)
        {
            switch (i)
            {
                case 0:
                    return  Utils.ByteConvert(_registerInit);
                case 1:
                    return Utils.ByteConvert(_registerNumber);
                case 2:
                    return  Utils.ByteConvert((decimal)_maxDaysBack);
                case 3:
                    return Utils.ByteConvert(_ciPattern);
                case 4:
                    return Utils.ByteConvert(_tnPattern);
                case 5:
                    return Utils.ByteConvert(_commCertificateThumbprint);
                case 6:
                    // The certificate array is written through NullableWriteWrapper into a
                    // MemoryStream, and the stream's bytes form part 6.
                    var ms = new MemoryStream();
                    Utils.NullableWriteWrapper(ms, _companyPublicCertificate);
                    return ms.ToArray();
                default:
                    throw new InvalidOperationException("no more hashing parts!");
            }
        }

        public StaticFileHeaderV4()
        {
            // As a regular expression, ^.*$ matches any text without a line break.
            _ciPattern = "^.*$";
            _tnPattern = "^.*$";
        }

        public StaticFileHeaderV4(FileLayer.V3.StaticFileHeaderV3 v3)
        {
            _registerInit = v3.RegisterInit;
            _registerNumber = v3.RegisterNumber;
            _ciPattern = v3.CiPattern;
            _tnPattern = v3.TnPattern;
            _commCertificateThumbprint = v3.CommCertificateThumbprint;
            _companyPublicCertificate = v3.CompanyPublicCertificate;
            // Not read from v3; it is set to 0, which the MaxDaysBack comment defines as
            // unlimited. The patterns are copied from v3 as they are, including null.
            _maxDaysBack = 0;
        }

        /// <summary>
        /// XmlSerializer writes RegisterInit through this string under the element name
        /// RegisterInit, in round-trip "o" form. The setter goes through RegisterInit, so it also
        /// invalidates the signature, and text in any other format makes ParseExact throw
        /// FormatException.
        /// </summary>
        [XmlElement("RegisterInit")]
        public string RegisterInitBack
        {
            set
            {
                RegisterInit = DateTimeOffset.ParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            get
            {
                return RegisterInit.ToString("o");
            }
        }

        /// <summary>
        ///     Time of initialization
        /// </summary>
        [XmlIgnore]
        public DateTimeOffset RegisterInit 
        { 
            get
            {
                return _registerInit;
            }
            set
            {
                _registerInit = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        ///     Register number
        /// </summary>
        public string RegisterNumber 
        { 
            get
            {
                return _registerNumber;
            }
            set
            {
                _registerNumber = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        ///     Maximum number of days a single day-closing file may reach back
        ///     0 ... unlimited
        /// </summary>
        public int MaxDaysBack
        {
            get
            {
                return _maxDaysBack;
            }
            set
            {
                _maxDaysBack = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        ///     Regular expression of the permitted signature creation units
        /// </summary>
        public string CiPattern 
        { 
            get
            {
                return _ciPattern;
            }
            set
            {
                _ciPattern = value;
                InvalidateSignature();
            }
        }

        public string TnPattern
        {
            get
            {
                return _tnPattern;
            }
            set
            {
                _tnPattern = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        ///     Fingerprint 
        /// </summary>
        public string CommCertificateThumbprint 
        { 
            get
            {
                return _commCertificateThumbprint;
            }
            set
            {
                _commCertificateThumbprint = value;
                InvalidateSignature();
            }
        }

        [XmlIgnore]
        public RSACryptoServiceProvider CompanyPublic
        {
            get
            {
                // Builds the provider only while the cache is null and certificate bytes are
                // present. A parse failure, or a key that is not an RSACryptoServiceProvider, is
                // swallowed and returns null, and the next read tries again. A cached provider
                // stays in place when CompanyPublicCertificate is later replaced.
                if (_companyPublicProvider == null)
                {
                    if (_companyPublicCertificate != null && _companyPublicCertificate.Length > 0)
                    {
                        try
                        {
                            var x509 = new X509Certificate2(_companyPublicCertificate);
                            _companyPublicProvider = (RSACryptoServiceProvider)x509.PublicKey.Key;
                        }
                        catch (Exception)
                        {
                            _companyPublicProvider = null;
                        }
                    }
                }
                return _companyPublicProvider;
            }
        }
        /// <summary>
        /// Public signature key of the company
        /// </summary>
        public byte[] CompanyPublicCertificate 
        { 
            get
            {
                return _companyPublicCertificate;
            }
            set
            {
                // Stores the array reference as given without copying it, and the cached
                // CompanyPublic provider is not reset.
                _companyPublicCertificate = value;
                InvalidateSignature();
            }
        }
    }
}
