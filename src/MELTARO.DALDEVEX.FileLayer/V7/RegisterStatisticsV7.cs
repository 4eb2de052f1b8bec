/*
 * Holds the running totals of a register, a decimal grand total plus overall, cloud and local
 * transaction counts, as a SignedBase object. Constructors take the values from the V3 to V6
 * statistics types or from another V7 instance. Setters store a value and then call
 * InvalidateSignature. HashData supplies the four values in a fixed order, and Serialize and
 * Deserialize move them through a stream behind a two-byte marker.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V7
{
  public class RegisterStatisticsV7 : SignedBase
  {
    /// <summary>
    /// These four values are the whole state that is hashed and serialized; nothing else is kept.
    /// </summary>
    private decimal _grandTotal;
    private int _grandTotalTransactions;
    private int _cloudTotalTransactions;
    private int _localTotalTransactions;

    public RegisterStatisticsV7()
    {
    }

    /// <summary>
    /// Copies all four fields directly from another instance without calling InvalidateSignature.
    /// </summary>
    public RegisterStatisticsV7(RegisterStatisticsV7 registerStatistics)
    {
      if (registerStatistics == null) throw new ArgumentNullException("registerStatistics");
      this._grandTotal = registerStatistics._grandTotal;
      this._grandTotalTransactions = registerStatistics._grandTotalTransactions;
      this._cloudTotalTransactions = registerStatistics._cloudTotalTransactions;
      this._localTotalTransactions = registerStatistics._localTotalTransactions;
    }

    /// <summary>
    /// The V6, V3, V5 and V4 upgrade constructors read the same four properties from the older
    /// type, so every value is carried over.
    /// </summary>
    public RegisterStatisticsV7(V6.RegisterStatisticsV6 registerStatistics)
    {
      if (registerStatistics == null) throw new ArgumentNullException("registerStatistics");
      this._grandTotal = registerStatistics.GrandTotal;
      this._grandTotalTransactions = registerStatistics.GrandTotalTransactions;
      this._cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
      this._localTotalTransactions = registerStatistics.LocalTotalTransactions;
    }

    public RegisterStatisticsV7(V3.RegisterStatisticsV3 registerStatistics)
    {
      if (registerStatistics == null) throw new ArgumentNullException("registerStatistics");
      this._grandTotal = registerStatistics.GrandTotal;
      this._grandTotalTransactions = registerStatistics.GrandTotalTransactions;
      this._cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
      this._localTotalTransactions = registerStatistics.LocalTotalTransactions;
    }

    public RegisterStatisticsV7(V5.RegisterStatisticsV5 registerStatistics)
    {
      if (registerStatistics == null) throw new ArgumentNullException("registerStatistics");
      this._grandTotal = registerStatistics.GrandTotal;
      this._grandTotalTransactions = registerStatistics.GrandTotalTransactions;
      this._cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
      this._localTotalTransactions = registerStatistics.LocalTotalTransactions;
    }

    public RegisterStatisticsV7(V4.RegisterStatisticsV4 registerStatistics)
    {
      if (registerStatistics == null) throw new ArgumentNullException("registerStatistics");
      this._grandTotal = registerStatistics.GrandTotal;
      this._grandTotalTransactions = registerStatistics.GrandTotalTransactions;
      this._cloudTotalTransactions = registerStatistics.CloudTotalTransactions;
      this._localTotalTransactions = registerStatistics.LocalTotalTransactions;
    }

    /// <summary>
    /// Each setter stores its value and then calls InvalidateSignature, so every change made
    /// through a property passes through that call.
    /// </summary>
    public decimal GrandTotal
    {
      get { return _grandTotal; }
      set
      {
        _grandTotal = value;
        InvalidateSignature();
      }
    }

    public int LocalTotalTransactions
    {
      get { return _localTotalTransactions; }
      set
      {
        _localTotalTransactions = value;
        InvalidateSignature();
      }
    }

    public int CloudTotalTransactions
    {
      get { return _cloudTotalTransactions; }
      set
      {
        _cloudTotalTransactions = value;
        InvalidateSignature();
      }
    }

    public int GrandTotalTransactions
    {
      get { return _grandTotalTransactions; }
      set
      {
        _grandTotalTransactions = value;
        InvalidateSignature();
      }
    }

    /// <summary>
    /// Hash bytes are the grand total, then the overall, cloud and local transaction counts; the
    /// counts are read through properties whose getters return the fields unchanged, so the bytes
    /// equal those of the fields.
    /// </summary>
    protected override byte[] HashData
    {
      get
      {
        var erg = new List<byte>();
        erg.AddRange(Utils.ByteConvert(_grandTotal));
        erg.AddRange(Utils.ByteConvert(GrandTotalTransactions));
        erg.AddRange(Utils.ByteConvert(CloudTotalTransactions));
        erg.AddRange(Utils.ByteConvert(LocalTotalTransactions));
        return erg.ToArray();
      }
    }

    /// <summary>
    /// Writes the statistics marker pair and then the four values; Deserialize reads them back in
    /// exactly this order.
    /// </summary>
    public void Serialize(Stream stream)
    {
      if (stream == null) throw new ArgumentNullException("stream");

      // magic bytes
      stream.WriteByte(MagicBytes.RegisterStatisticsV41);
      stream.WriteByte(MagicBytes.RegisterStatisticsV42);

      stream.WriteDecimal(_grandTotal);
      stream.WriteInteger(_grandTotalTransactions);
      stream.WriteInteger(_cloudTotalTransactions);
      stream.WriteInteger(_localTotalTransactions);
    }

    /// <summary>
    /// Checks the marker pair before reading anything: an ended stream throws with #0 or #2, and a
    /// wrong byte throws with #1 or #3, all as InvalidOperationException.
    /// </summary>
    public static RegisterStatisticsV7 Deserialize(Stream stream)
    {
      if (stream == null) throw new ArgumentNullException("stream");

      // magic bytes

      int magicByte1 = stream.ReadByte();
      if (magicByte1 < 0)
      {
        throw new InvalidOperationException("Magic Bytes expected #0");
      }
      if (magicByte1 != MagicBytes.RegisterStatisticsV41)
      {
        throw new InvalidOperationException("Magic Bytes expected #1");
      }

      int magicByte2 = stream.ReadByte();
      if (magicByte2 < 0)
      {
        throw new InvalidOperationException("Magic Bytes expected #2");
      }
      if (magicByte2 != MagicBytes.RegisterStatisticsV42)
      {
        throw new InvalidOperationException("Magic Bytes expected #3");
      }

      // Assigns the private fields directly, so no InvalidateSignature call happens while loading.
      var erg = new RegisterStatisticsV7
      {
        _grandTotal = stream.Read<decimal>(),
        _grandTotalTransactions = stream.Read<int>(),
        _cloudTotalTransactions = stream.Read<int>(),
        _localTotalTransactions = stream.Read<int>(),
      };
      return erg;
    }
  }
}
