/*
 * Signed, XML-serializable static header describing a register: its initialization time, register
 * number, allowed days back, CI and TN regex patterns, a communication certificate thumbprint and
 * the company's public certificate. HashParts reports seven hash parts and GetHashPart returns
 * them by index, one per stored value. XML serialization sees RegisterInit only through the string
 * property RegisterInitBack. Constructors convert V3, V4 and V5 headers, and CompanyPublic lazily
 * turns the stored certificate bytes into an RSA provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Universal.Common;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V6 {
    /// <summary>
    /// Signed static file header; implements <see cref="IStaticFilePropertiesV6"/>
    /// </summary>
    [Obsolete]
    public class StaticFileHeaderV6 : SignedBase, IStaticFilePropertiesV6 {
        public const int MaxLength = 20000;

        private DateTimeOffset _registerInit;

        private string _registerNumber;

        private int _maxDaysBack;

        private string _ciPattern;

        private string _tnPattern;

        private string _commCertificateThumbprint;
        private byte[] _companyPublicCertificate;

        /// <summary>
        /// Cache behind CompanyPublic; it is private, so it is part of neither the XML nor the
        /// hash.
        /// </summary>
        private RSACryptoServiceProvider _companyPublicProvider;

        protected override int? HashParts {
            get { return 7; }
        }

        /// <summary>
        /// Indexes 0 to 6 map to RegisterInit, RegisterNumber, MaxDaysBack widened to decimal,
        /// CiPattern, TnPattern, CommCertificateThumbprint and the certificate. Any other index
        /// throws, so HashParts must stay equal to the number of cases.
        /// </summary>
        protected override IEnumerable<byte> GetHashPart(int i) {
            switch (i) {
                case 0:
                    return Universal.Common.Serialization.Utils.ByteConvert(RegisterInit);
                case 1:
                    return RegisterNumber.ByteConvert();
                case 2:
                    return Universal.Common.Serialization.Utils.ByteConvert((decimal)MaxDaysBack);
                case 3:
                    return CiPattern.ByteConvert();
                case 4:
                    return TnPattern.ByteConvert();
                case 5:
                    return CommCertificateThumbprint.ByteConvert();
                case 6:
                    // The certificate goes through NullableWriteWrapper into a fresh MemoryStream,
                    // so this part is what that wrapper writes rather than the raw certificate
                    // bytes.
                    var ms = new MemoryStream();
                    ms.NullableWriteWrapper(CompanyPublicCertificate);
                    return ms.ToArray();
                default:
                    throw new InvalidOperationException("no more hashing parts!");
            }
        }

        /// <summary>
        /// Both patterns default to ^.*$, which accepts any text without line breaks; every other
        /// field keeps its type default.
        /// </summary>
        public StaticFileHeaderV6() {
            _ciPattern = "^.*$";
            _tnPattern = "^.*$";
        }

        public StaticFileHeaderV6(MELTARO.DALDEVEX.FileLayer.V5.StaticFileHeaderV5 v5) {
            if (v5 == null) {
                throw new ArgumentNullException("v5");
            }
            _registerInit = v5.RegisterInit;
            _registerNumber = v5.RegisterNumber;
            _ciPattern = v5.CiPattern;
            _tnPattern = v5.TnPattern;
            _commCertificateThumbprint = v5.CommCertificateThumbprint;
            _companyPublicCertificate = v5.CompanyPublicCertificate;
            _maxDaysBack = v5.MaxDaysBack;
        }

        public StaticFileHeaderV6(MELTARO.DALDEVEX.FileLayer.V4.StaticFileHeaderV4 v4) {
            if (v4 == null) {
                throw new ArgumentNullException("v4");
            }
            _registerInit = v4.RegisterInit;
            _registerNumber = v4.RegisterNumber;
            _ciPattern = v4.CiPattern;
            _tnPattern = v4.TnPattern;
            _commCertificateThumbprint = v4.CommCertificateThumbprint;
            _companyPublicCertificate = v4.CompanyPublicCertificate;
            // V4 and V3 headers are converted with MaxDaysBack set to 0 rather than copied; only
            // the V5 constructor carries the value over.
            _maxDaysBack = 0;
        }

        public StaticFileHeaderV6(MELTARO.DALDEVEX.FileLayer.V3.StaticFileHeaderV3 v3) {
            if (v3 == null) {
                throw new ArgumentNullException("v3");
            }
            _registerInit = v3.RegisterInit;
            _registerNumber = v3.RegisterNumber;
            _ciPattern = v3.CiPattern;
            _tnPattern = v3.TnPattern;
            _commCertificateThumbprint = v3.CommCertificateThumbprint;
            _companyPublicCertificate = v3.CompanyPublicCertificate;
            _maxDaysBack = 0;
        }

        /// <summary>
        /// XML form of RegisterInit as round-trip "o" text. The setter parses with ParseExact and
        /// the invariant culture, throwing FormatException on any other layout. It then assigns
        /// through RegisterInit, so InvalidateSignature runs.
        /// </summary>
        [XmlElement("RegisterInit")]
        public string RegisterInitBack {
            get { return RegisterInit.ToString("o"); }
            set { RegisterInit = DateTimeOffset.ParseExact(value, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind); }
        }

        [XmlIgnore()]
        public DateTimeOffset RegisterInit {
            get { return _registerInit; }
            set { _registerInit = value; InvalidateSignature(); }
        }

        public string RegisterNumber {
            get { return _registerNumber; }
            set { _registerNumber = value; InvalidateSignature(); }
        }

        public int MaxDaysBack {
            get { return _maxDaysBack; }
            set { _maxDaysBack = value; InvalidateSignature(); }
        }

        public string CiPattern {
            get { return _ciPattern; }
            set { _ciPattern = value; InvalidateSignature(); }
        }

        public string TnPattern {
            get { return _tnPattern; }
            set { _tnPattern = value; InvalidateSignature(); }
        }

        public string CommCertificateThumbprint {
            get { return _commCertificateThumbprint; }
            set { _commCertificateThumbprint = value; InvalidateSignature(); }
        }

        [XmlIgnore]
        public RSACryptoServiceProvider CompanyPublic {
            // Built once from the stored certificate bytes and cached. If the certificate cannot
            // be parsed, or its key is not an RSACryptoServiceProvider, the exception is
            // swallowed, null is returned and the next call tries again. Null or empty certificate
            // bytes return null without any attempt.
            get {
                if (_companyPublicProvider == null && _companyPublicCertificate != null && _companyPublicCertificate.Length > 0) {
                    try {
                        var certificate = new X509Certificate2(_companyPublicCertificate);
                        _companyPublicProvider = (RSACryptoServiceProvider)certificate.PublicKey.Key;
                    }
                    catch (Exception) {
                        _companyPublicProvider = null;
                    }
                }
                return _companyPublicProvider;
            }
        }

        public byte[] CompanyPublicCertificate {
            get { return _companyPublicCertificate; }
            set { _companyPublicCertificate = value; InvalidateSignature();}
        }
    }
}
