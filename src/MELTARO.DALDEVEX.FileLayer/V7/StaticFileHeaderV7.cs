/*
 * Holds the static, signed part of a register file header: initialisation time, register number,
 * CI and TN patterns, communication certificate thumbprint, company certificate and a days-back
 * limit. Its hash input is supplied in seven parts through HashParts and GetHashPart, one part per
 * field. Constructors take over the fields of V3 to V6 headers, and XML serialization carries
 * RegisterInit as a round-trip string. CompanyPublic derives a cached RSA key from the certificate
 * bytes, and setters store a value and then call InvalidateSignature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V7
{
  public class StaticFileHeaderV7 : SignedBase, IStaticFilePropertiesV7
  {
    /// <summary>
    /// A size limit offered to callers; this class does not check it itself.
    /// </summary>
    public const int MaxLength = 20000;

    /// <summary>
    /// Reports seven hash parts, matching the indexes 0 to 6 that GetHashPart serves; changing one
    /// without the other makes a part request throw.
    /// </summary>
    protected override int? HashParts
    {
      get { return 7; }
    }

    /// <summary>
    /// Returns the bytes of one field per index in a fixed order; changing the order or how a field
    /// is converted changes the hashed bytes.
    /// </summary>
    protected override IEnumerable<byte> GetHashPart(int i)
    {
      switch (i)
      {
        case 0:
          return Utils.ByteConvert(_registerInit);

        case 1:
          return Utils.ByteConvert(_registerNumber);
 
        case 2:
          return Utils.ByteConvert(_maxDaysBack);

        case 3:
          return Utils.ByteConvert(_ciPattern);

        case 4:
          return Utils.ByteConvert(_tnPattern);

        case 5:
          return Utils.ByteConvert(_commCertificateThumbprint);

        // The certificate is wrapped by NullableWriteWrapper into a memory stream, and that
        // stream's contents form this part instead of a direct ByteConvert of the array.
        case 6:
          {
            var data = new MemoryStream();
            data.NullableWriteWrapper(_companyPublicCertificate);
            return data.ToArray();
          }
      }

      // Any index outside 0 to 6 falls through the switch and throws.
      throw new InvalidOperationException("no more hashing parts!");
    }

    private System.DateTimeOffset _registerInit;
    private String _registerNumber;

    private string _ciPattern;
    private string _tnPattern;

    private string _commCertificateThumbprint;
    private byte[] _companyPublicCertificate;

    private int _maxDaysBack;
    
    /// <summary>
    /// Normal constructor to create an empty header
    /// </summary>
    public StaticFileHeaderV7()
    {
      // Both patterns default to a regular expression that matches any text without line breaks,
      // including the empty string.
      _ciPattern = @"^.*$";
      _tnPattern = @"^.*$";
    }

    /// <summary>
    /// The V6 and V5 upgrades take over all seven fields unchanged.
    /// </summary>
    public StaticFileHeaderV7(V6.StaticFileHeaderV6 v6)
    {
      if (v6 == null) throw new ArgumentNullException("v6");
      this._registerInit = v6.RegisterInit;
      this._registerNumber = v6.RegisterNumber;
      this._ciPattern = v6.CiPattern;
      this._tnPattern = v6.TnPattern;
      this._commCertificateThumbprint = v6.CommCertificateThumbprint;
      this._companyPublicCertificate = v6.CompanyPublicCertificate;
      this._maxDaysBack = v6.MaxDaysBack;
    }

    public StaticFileHeaderV7(V5.StaticFileHeaderV5 v5)
    {
      if (v5 == null) throw new ArgumentNullException("v5");
      this._registerInit = v5.RegisterInit;
      this._registerNumber = v5.RegisterNumber;
      this._ciPattern = v5.CiPattern;
      this._tnPattern = v5.TnPattern;
      this._commCertificateThumbprint = v5.CommCertificateThumbprint;
      this._companyPublicCertificate = v5.CompanyPublicCertificate;
      this._maxDaysBack = v5.MaxDaysBack;
    }

    /// <summary>
    /// V4 and V3 headers carry no days-back value, so _maxDaysBack is set to 0.
    /// </summary>
    public StaticFileHeaderV7(V4.StaticFileHeaderV4 v4)
    {
      if (v4 == null) throw new ArgumentNullException("v4");
      this._registerInit = v4.RegisterInit;
      this._registerNumber = v4.RegisterNumber;
      this._ciPattern = v4.CiPattern;
      this._tnPattern = v4.TnPattern;
      this._commCertificateThumbprint = v4.CommCertificateThumbprint;
      this._companyPublicCertificate = v4.CompanyPublicCertificate;
      this._maxDaysBack = 0;
    }

    public StaticFileHeaderV7(V3.StaticFileHeaderV3 v3)
    {
      if (v3 == null) throw new ArgumentNullException("v3");
      this._registerInit = v3.RegisterInit;
      this._registerNumber = v3.RegisterNumber;
      this._ciPattern = v3.CiPattern;
      this._tnPattern = v3.TnPattern;
      this._commCertificateThumbprint = v3.CommCertificateThumbprint;
      this._companyPublicCertificate = v3.CompanyPublicCertificate;
      this._maxDaysBack = 0;
    }

    /// <summary>
    /// XML form of RegisterInit as an ISO 8601 round-trip string, since the DateTimeOffset property
    /// itself is XmlIgnore; the shape is yyyy-MM-ddTHH:mm:ss.fffffffzzz.
    /// </summary>
    [XmlElement("RegisterInit")]
    public string RegisterInitBack
    {
      get { return RegisterInit.ToString("o"); }
      // Parsing is exact, so any other format throws FormatException; the setter goes through
      // RegisterInit and therefore also calls InvalidateSignature.
      set { RegisterInit = DateTimeOffset.ParseExact(value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind); }
    }

    [XmlIgnore]
    public DateTimeOffset RegisterInit
    {
      get { return _registerInit; }
      set
      {
        _registerInit = value;
        InvalidateSignature();
      }
    }

    public string RegisterNumber
    {
      get { return _registerNumber; }
      set
      {
        _registerNumber = value;
        InvalidateSignature();
      }
    }

    public int MaxDaysBack
    {
      get { return _maxDaysBack; }
      set
      {
        _maxDaysBack = value;
        InvalidateSignature();
      }
    }

    public string CiPattern
    {
      get { return _ciPattern; }
      set
      {
        _ciPattern = value;
        InvalidateSignature();
      }
    }

    public string TnPattern
    {
      get { return _tnPattern; }
      set
      {
        _tnPattern = value;
        InvalidateSignature();
      }
    }

    public string CommCertificateThumbprint
    {
      get { return _commCertificateThumbprint; }
      set
      {
        _commCertificateThumbprint = value;
        InvalidateSignature();
      }
    }

    /// <summary>
    /// Builds the RSA public key from _companyPublicCertificate on first read and caches it.
    /// Returns null when the bytes are null or empty, or when loading the certificate or the cast
    /// to RSACryptoServiceProvider throws; a failed attempt leaves the cache null, so the next read
    /// tries again.
    /// </summary>
    [XmlIgnore]
    public System.Security.Cryptography.RSACryptoServiceProvider CompanyPublic
    {
      get
      {
        if (_companyPublicProvider == null && _companyPublicCertificate != null && _companyPublicCertificate.Length > 0)
        {
          try
          {
            var certificate = new X509Certificate2(_companyPublicCertificate);
            _companyPublicProvider = (System.Security.Cryptography.RSACryptoServiceProvider)certificate.PublicKey.Key;
          }
          catch (Exception)
          {
            _companyPublicProvider = null;
          }
        }
        return _companyPublicProvider;
      }
    }

    /// <summary>
    /// Cache for CompanyPublic; it is cleared whenever CompanyPublicCertificate is set.
    /// </summary>
    private System.Security.Cryptography.RSACryptoServiceProvider _companyPublicProvider;

    /// <summary>
    /// Gets or sets the raw company public certificate
    /// </summary>
    public byte[] CompanyPublicCertificate
    {
      get { return _companyPublicCertificate; }
      // Clearing the cached provider makes the next CompanyPublic read rebuild it from the new
      // bytes instead of returning the old certificate's key.
      set
      {
        _companyPublicCertificate = value;
        _companyPublicProvider = null;
        InvalidateSignature();
      }
    }
  }
}
