/*
 * Holds the fixed settings of a register file header (a start time, a register number, two pattern
 * strings, a day limit, a thumbprint and a certificate) and feeds them to the SignedBase hashing
 * scheme. Each property setter stores its field and then calls InvalidateSignature. GetHashPart
 * turns the same fields into the byte parts of the signed content. For XML, the start time travels
 * as a round-trip string through RegisterInitBack, and the RSA key is derived lazily from the
 * stored certificate bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Universal.Crypto;
using Universal.Common.Serialization;

namespace MELTARO.DALDEVEX.FileLayer.V3
{
	[Obsolete]
	public class StaticFileHeaderV3 : SignedBase, IStaticFilePropertiesV3
	{
		public const int MaxLength = 20000;

		#region HashingProvider
		protected override int? HashParts => 7;
		/// <summary>
		/// Returns the bytes for hash part i in a fixed order that must stay in step with the
		/// HashParts count of 7. Index 0 is the start time and index 6 is the certificate, and any
		/// other index throws. Reordering the cases changes the signed content. The day limit goes
		/// through a nullable decimal, and the certificate is written through NullableWriteWrapper
		/// into a memory stream.
		/// </summary>
		protected override IEnumerable<byte> GetHashPart(int i) {
			switch(i) {
			case 0: return Utils.ByteConvert(_registerInit);
			case 1: return Utils.ByteConvert(_registerNumber);
			case 2: return Utils.ByteConvert((decimal?)_maxDaysBack);
			case 3: return Utils.ByteConvert(_ciPattern);
			case 4: return Utils.ByteConvert(_tnPattern);
			case 5: return Utils.ByteConvert(_commCertificateThumbprint);
			case 6: {
				MemoryStream ms = new MemoryStream();
				Utils.NullableWriteWrapper(ms, _companyPublicCertificate);
				return ms.ToArray();
			}
			default: throw new InvalidOperationException("no more hashing parts!");
			}
		}
		#endregion HashingProvider

		#region Construction and Init
		public StaticFileHeaderV3()
		{
			//since empty would mean do not match any to catch an empty value
			_ciPattern = "^.*$";
			_tnPattern = "^.*$";
		}
		#endregion Construction and Init

		#region Properties
		[XmlElement("RegisterInit")]
		public string RegisterInitBack { get { return RegisterInit.ToString("o"); }
			set { RegisterInit = DateTimeOffset.ParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); } }
		[XmlIgnore]
		public DateTimeOffset RegisterInit { get { return _registerInit; } set { _registerInit = value; InvalidateSignature(); } }
		public string RegisterNumber { get { return _registerNumber; } set { _registerNumber = value; InvalidateSignature(); } }
		public int MaxDaysBack { get { return _maxDaysBack; } set { _maxDaysBack = value; InvalidateSignature(); } }
		public string CiPattern { get { return _ciPattern; } set { _ciPattern= value; InvalidateSignature(); } }
		public string TnPattern { get { return _tnPattern; } set { _tnPattern= value; InvalidateSignature(); } }
		public string CommCertificateThumbprint { get { return _commCertificateThumbprint; } set { _commCertificateThumbprint= value; InvalidateSignature(); } }
		[XmlIgnore]
		public RSACryptoServiceProvider CompanyPublic {
			// Builds the provider from the certificate bytes on first read and caches it. When the
			// bytes are null or empty, the certificate cannot be parsed, or its key is not an
			// RSACryptoServiceProvider, null is returned and the next read tries again.
			get {
				if(_companyPublicProvider == null) {
					if(_companyPublicCertificate != null && _companyPublicCertificate.Length > 0) {
						try {
							X509Certificate2 cert = new X509Certificate2(_companyPublicCertificate);
							_companyPublicProvider = cert.PublicKey.Key as RSACryptoServiceProvider;
						} catch(Exception) {
							_companyPublicProvider = null;
						}
					}
				}
				return _companyPublicProvider;
			}
		}
		public byte[] CompanyPublicCertificate { get { return _companyPublicCertificate; } set { _companyPublicCertificate = value; InvalidateSignature(); } }
		#endregion Properties

		#region Fields
		private DateTimeOffset _registerInit;
		private string _registerNumber;
		private string _ciPattern;
		private string _tnPattern;
		private string _commCertificateThumbprint;
		private byte[] _companyPublicCertificate;
		private int _maxDaysBack;
		private RSACryptoServiceProvider _companyPublicProvider;
		#endregion Fields
	}
}
