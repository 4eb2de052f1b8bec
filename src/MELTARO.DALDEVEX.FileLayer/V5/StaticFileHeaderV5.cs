/*
 * Stores a register's fixed header settings: its initialization time, number, two patterns, a
 * certificate thumbprint, a public company certificate and a days-back limit. Instead of one
 * HashData block, it exposes seven hash parts through the HashParts and GetHashPart overrides.
 * Setters call InvalidateSignature, and the certificate setter also drops the cached RSA provider
 * so CompanyPublic rebuilds it from the new bytes. RegisterInitBack gives XML serialization a
 * round-trip string for the timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Globalization;
using Universal.Common.Serialization;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V5
{
    [Obsolete]
    public class StaticFileHeaderV5 : SignedBase, IStaticFilePropertiesV5
    {
        protected override int? HashParts
        {
            get
            {
                return 7;
            }
        }

        /// <summary>
        /// Each index from 0 to 6 maps to one field, and any other index throws. Part 6 writes the
        /// certificate through NullableWriteWrapper into a fresh MemoryStream and returns the bytes
        /// written.
        /// </summary>
        protected override IEnumerable<byte> GetHashPart(int i)
        {
            switch (i)
            {
                case 0:
                    return Utils.ByteConvert((DateTimeOffset?)_registerInit);
                case 1:
                    return Utils.ByteConvert(_registerNumber);
                case 2:
                    return Utils.ByteConvert((decimal?)_maxDaysBack);
                case 3:
                    return Utils.ByteConvert(_ciPattern);
                case 4:
                    return Utils.ByteConvert(_tnPattern);
                case 5:
                    return Utils.ByteConvert(_commCertificateThumbprint);
                case 6:
                    var memStream = new MemoryStream();
                    Utils.NullableWriteWrapper(memStream, _companyPublicCertificate);
                    return memStream.ToArray();
                default:
                    throw new InvalidOperationException("no more hashing parts!");
            }
        }

        private DateTimeOffset _registerInit = default(DateTimeOffset);
        private string _registerNumber = null;
        private string _ciPattern = null;
        private string _tnPattern = null;
        private string _commCertificateThumbprint = null;
        private byte[] _companyPublicCertificate;
        private int _maxDaysBack = 0;
        /// <summary>
        /// Cache of the key parsed from _companyPublicCertificate; it stays null until
        /// CompanyPublic succeeds and is reset whenever the certificate bytes change.
        /// </summary>
        private RSACryptoServiceProvider _companyPublicProvider = null;

        public const int MaxLength = 20000;

        /// <summary>
        /// Both patterns start as ^.*$ instead of null, and MaxDaysBack stays 0.
        /// </summary>
        public StaticFileHeaderV5()
        {
            this._ciPattern = "^.*$";
            this._tnPattern = "^.*$";
        }

        /// <summary>
        /// Upgrades from V4 with _maxDaysBack set explicitly to 0; the V3 constructor below does
        /// the same.
        /// </summary>
        public StaticFileHeaderV5(StaticFileHeaderV4 v4)
        {
            _registerInit = v4.RegisterInit;
            _registerNumber = v4.RegisterNumber;
            _ciPattern = v4.CiPattern;
            _tnPattern = v4.TnPattern;
            _commCertificateThumbprint = v4.CommCertificateThumbprint;
            _companyPublicCertificate = v4.CompanyPublicCertificate;
            _maxDaysBack = 0;
        }

        public StaticFileHeaderV5(StaticFileHeaderV3 v3)
        {
            _registerInit = v3.RegisterInit;
            _registerNumber = v3.RegisterNumber;
            _ciPattern = v3.CiPattern;
            _tnPattern = v3.TnPattern;
            _commCertificateThumbprint = v3.CommCertificateThumbprint;
            _companyPublicCertificate = v3.CompanyPublicCertificate;
            _maxDaysBack = 0;
        }

        /// <summary>
        /// Serialized in place of RegisterInit as a round-trip ("o") string. The setter accepts
        /// only that format and throws FormatException otherwise. It goes through RegisterInit, so
        /// the signature is invalidated.
        /// </summary>
        [XmlElement("RegisterInit")]
        public string RegisterInitBack
        {
            get
            {
                return RegisterInit.ToString("o");
            }
            set
            {
                RegisterInit = DateTimeOffset.ParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
        }

        [XmlIgnore]
        public DateTimeOffset RegisterInit
        {
            get { return _registerInit; }
            set { _registerInit = value; InvalidateSignature(); }
        }

        public string RegisterNumber
        {
            get { return _registerNumber; }
            set { _registerNumber = value; InvalidateSignature(); }
        }

        public int MaxDaysBack
        {
            get { return _maxDaysBack; }
            set { _maxDaysBack = value; InvalidateSignature(); }
        }

        public string CiPattern
        {
            get { return _ciPattern; }
            set { _ciPattern = value; InvalidateSignature(); }
        }

        public string TnPattern
        {
            get { return _tnPattern; }
            set { _tnPattern = value; InvalidateSignature(); }
        }

        public string CommCertificateThumbprint
        {
            get { return _commCertificateThumbprint; }
            set { _commCertificateThumbprint = value; InvalidateSignature(); }
        }

        [XmlIgnore]
        public RSACryptoServiceProvider CompanyPublic
        {
            get
            {
                // Parsing is tried only when nothing is cached and certificate bytes exist; null
                // or empty bytes return null. Any exception leaves the cache null, whether from
                // bad certificate bytes or a key that is not an RSACryptoServiceProvider, so a
                // failing certificate is parsed again on every read.
                if (_companyPublicProvider == null && _companyPublicCertificate != null && _companyPublicCertificate.Length > 0)
                {
                    try
                    {
                        X509Certificate2 cert = new X509Certificate2(_companyPublicCertificate);
                        _companyPublicProvider = (RSACryptoServiceProvider)cert.PublicKey.Key;
                    }
                    catch (Exception)
                    {
                        _companyPublicProvider = null;
                    }
                }
                return _companyPublicProvider;
            }
        }

        public byte[] CompanyPublicCertificate
        {
            get { return _companyPublicCertificate; }
            set { _companyPublicCertificate = value; _companyPublicProvider = null; InvalidateSignature(); }
        }
    }
}
