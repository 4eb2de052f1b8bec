/*
 * Holds the mutable, signed header of a register file: write and cloud-contact times, the last
 * added and last validated sequence numbers, the byte offset of the first local entry, environment
 * and running statistics, and two maps keyed by uint. Constructors lift V3 to V6 headers into this
 * shape, and Serialize and Deserialize move it to and from a stream in one fixed field order. Each
 * setter and counter method calls InvalidateSignature after its change. GetHashPart exposes those
 * same fields, in a fixed order, as the eleven parts that SignedBase hashes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V5;
using MELTARO.DALDEVEX.FileLayer.V6;
using Universal.Common.Collections;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V7
{
    public class DynamicFileHeaderV7: SignedBase, IDynamicFilePropertiesV7
    {
        public const int MaxLength = 400000;

        RegisterEnvironmentV7 _environment = new RegisterEnvironmentV7();
        /// <summary>
        /// Every counter starts at zero. After construction or loading, only the Increase and
        /// Decrease methods below change them.
        /// </summary>
        RegisterStatisticsV7 _statistics = new RegisterStatisticsV7 { GrandTotal = 0.0m, GrandTotalTransactions = 0, LocalTotalTransactions = 0, CloudTotalTransactions = 0 };
        DateTimeOffset _registerLastWrite;
        DateTimeOffset? _lastCloudContact;
        TimeSpan? _currentCloudOffset;
        uint? _lastAddedSequenceNumber;
        uint? _lastValidatedSequenceNumber;
        /// <summary>
        /// Byte offset in the file of the first local entry; exposed as FirstPosition.
        /// </summary>
        long _firstPosition;
        uint? _firstHashingLeafEndU;

        /// <summary>
        /// The parameterless constructor leaves this null until Deserialize or the setter fills it.
        /// The other constructors copy it from the older header when the source has one.
        /// </summary>
        private IDictionary<uint, BitArrayEx> _fiscalNumberGenerationHistory;
        /// <summary>
        /// Raw byte arrays keyed by uint; serialized as a map and hashed as part 10.
        /// </summary>
        private IDictionary<uint, byte[]> _encryptionInformation;

        public string FileHashSignature { get; set; }


        #region implemented abstract members of SignedBase

        /// <summary>
        /// Must equal the number of cases in GetHashPart: parts 0 to 10 are defined, and any other
        /// index throws.
        /// </summary>
        protected override int? HashParts { get { return 11; } }

        /// <summary>
        /// Returns the bytes of part i. The case order defines the hashed byte sequence, so
        /// swapping cases or reordering fields changes the hash of every existing header.
        /// </summary>
        protected override IEnumerable<byte> GetHashPart (int i)
        {
            switch (i) {
            case 0:
                return Utils.ByteConvert (_registerLastWrite);
            case 1:
                return Utils.ByteConvert (_lastCloudContact);
            case 2:
                return Utils.ByteConvert (_currentCloudOffset);
            case 3:
                // Unsigned and long values are widened to decimal so they all go through the
                // decimal ByteConvert overload; a null sequence number stays null as decimal?.
                return Utils.ByteConvert ((decimal?)_lastAddedSequenceNumber);
            case 4:
                return Utils.ByteConvert ((decimal?)_lastValidatedSequenceNumber);
            case 5:
                return Utils.ByteConvert ((decimal)_firstPosition);
            case 6:
                return Utils.ByteConvert ((decimal?)_firstHashingLeafEndU);
            case 7:
                return _environment.HashSignatureBytes;
            case 8:
                return _statistics.HashSignatureBytes;
            case 9:
                    {
                        // The map is written to a memory buffer by the same WriteDictionary that
                        // Serialize uses, and those bytes form the hash part.
                        var rv = new MemoryStream ();
                        Utils.WriteDictionary (rv, _fiscalNumberGenerationHistory);
                        return rv.ToArray();
                    }
            case 10:
                {
                    var rv = new MemoryStream();
                    Utils.WriteDictionary(rv, _encryptionInformation);
                    return rv.ToArray();
                }
            default:
                    throw new InvalidOperationException ("not allowed");
                }
        }

        #endregion

        /// <summary>
        /// Both sequence numbers start null, which LocalEntries and TotalEntries read as an empty
        /// register.
        /// </summary>
        public DynamicFileHeaderV7 ()
        {
            _lastAddedSequenceNumber = null;
            _lastValidatedSequenceNumber = null;
        }

        /// <summary>
        /// Copies every field from a V6 header. The two maps go into new dictionaries, so adding or
        /// removing keys here leaves the source untouched, although the values are shared
        /// references.
        /// </summary>
        public DynamicFileHeaderV7 (V6.DynamicFileHeaderV6 v6)
        {
            if (v6 == null)
                throw new ArgumentNullException ("v6");

            _registerLastWrite = v6.RegisterLastWrite;
            _lastCloudContact = v6.LastCloudContact;
            _currentCloudOffset = v6.CurrentCloudOffset;
            _lastAddedSequenceNumber = v6.LastAddedSequenceNumber;
            _lastValidatedSequenceNumber = v6.LastValidatedSequenceNumber;
            _firstPosition = v6.FirstPosition;
            _firstHashingLeafEndU = v6.FirstHashingLeafEnd;
            _environment = new RegisterEnvironmentV7 (v6.Environment);
            _statistics = new RegisterStatisticsV7 (v6.StatisticsCopy);
            // Starts with an empty map, so a null source history never leaves this header with a
            // null history.
            _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>();
            if (v6.FiscalNumberGenerationHistory != null)
                _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(v6.FiscalNumberGenerationHistory);
            _encryptionInformation = new Dictionary<uint, byte[]>(v6.EncryptionInformation);
        }

        /// <summary>
        /// Same field-for-field mapping as the V6 constructor.
        /// </summary>
        public DynamicFileHeaderV7(V5.DynamicFileHeaderV5 v5)
        {
            if (v5 == null)
                throw new ArgumentNullException("v5");

            _registerLastWrite = v5.RegisterLastWrite;
            _lastCloudContact = v5.LastCloudContact;
            _currentCloudOffset = v5.CurrentCloudOffset;
            _lastAddedSequenceNumber = v5.LastAddedSequenceNumber;
            _lastValidatedSequenceNumber = v5.LastValidatedSequenceNumber;
            _firstPosition = v5.FirstPosition;
            _firstHashingLeafEndU = v5.FirstHashingLeafEnd;
            _environment = new RegisterEnvironmentV7(v5.Environment);
            _statistics = new RegisterStatisticsV7(v5.StatisticsCopy);
            _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>();
            if (v5.FiscalNumberGenerationHistory != null)
                _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(v5.FiscalNumberGenerationHistory);
            _encryptionInformation = new Dictionary<uint, byte[]>(v5.EncryptionInformation);
        }

        /// <summary>
        /// V3 stores sequence numbers and the hashing leaf end as signed values, where negatives
        /// mean none. Encryption information starts as an empty map.
        /// </summary>
        public DynamicFileHeaderV7(DynamicFileHeaderV3 dv3)
        {
            if (dv3 == null)
                throw new ArgumentNullException("dv3");

            _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>();
            if (dv3.FiscalNumberGenerationHistory != null)
            {
                // Each key is cast to uint and each bit array is rebuilt from its compact
                // representation, so this header gets its own BitArrayEx objects.
                foreach (var c in dv3.FiscalNumberGenerationHistory)
                    _fiscalNumberGenerationHistory[(uint)c.Key] = new BitArrayEx(c.Value.CompactRepresentation);
            }
            _encryptionInformation = new Dictionary<uint, byte[]>();

            _registerLastWrite = dv3.RegisterLastWrite;
            _lastCloudContact = dv3.LastCloudContact;
            _currentCloudOffset = dv3.CurrentCloudOffset;
            // A negative value maps to null: -1 becomes null and 7 stays 7, so a V3 register with
            // no entries reads as empty here.
            _lastAddedSequenceNumber = dv3.LastAddedSequenceNumber >= 0 ? (uint?)dv3.LastAddedSequenceNumber : null;
            _lastValidatedSequenceNumber = dv3.LastValidatedSequenceNumber >= 0 ? (uint?)dv3.LastValidatedSequenceNumber : null;
            _firstPosition = dv3.FirstPosition;
            _firstHashingLeafEndU = dv3.FirstHashingLeafEnd >= 0 ? (uint?)dv3.FirstHashingLeafEnd : null;
            _environment = new RegisterEnvironmentV7(dv3.Environment);
            _statistics = new RegisterStatisticsV7(dv3.StatisticsCopy);
            FileHashSignature = dv3.FileHashSignature;
        }

        /// <summary>
        /// V4 already uses the uint? fields and map types of this version, so values are copied
        /// directly. A null source history leaves this field null, while null encryption
        /// information becomes an empty map.
        /// </summary>
        public DynamicFileHeaderV7(DynamicFileHeaderV4 dv4)
        {
            if (dv4 == null)
                throw new ArgumentNullException("dv4");

            if (dv4.FiscalNumberGenerationHistory != null)
            {
                _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(dv4.FiscalNumberGenerationHistory);
            }
            _encryptionInformation = dv4.EncryptionInformation == null ? new Dictionary<uint, byte[]>() : new Dictionary<uint, byte[]>(dv4.EncryptionInformation);
            _registerLastWrite = dv4.RegisterLastWrite;
            _lastCloudContact = dv4.LastCloudContact;
            _currentCloudOffset = dv4.CurrentCloudOffset;
            _lastAddedSequenceNumber = dv4.LastAddedSequenceNumber;
            _lastValidatedSequenceNumber = dv4.LastValidatedSequenceNumber;
            _firstPosition = dv4.FirstPosition;
            _firstHashingLeafEndU = dv4.FirstHashingLeafEnd;
            _environment = new RegisterEnvironmentV7(dv4.Environment);
            _statistics = new RegisterStatisticsV7(dv4.StatisticsCopy);
            FileHashSignature = dv4.FileHashSignature;
        }


        /// <summary>
        /// Every property setter below stores the value and then calls InvalidateSignature, because
        /// each of these fields feeds GetHashPart.
        /// </summary>
        public DateTimeOffset RegisterLastWrite {
            get{ return _registerLastWrite; }
            set{
                _registerLastWrite = value;
                InvalidateSignature ();
            }
        }

        public TimeSpan? CurrentCloudOffset {
            get{ return _currentCloudOffset; }
            set{ 
                _currentCloudOffset = value;
                InvalidateSignature ();
            }
        }

        public DateTimeOffset? LastCloudContact {
            get{ return _lastCloudContact; }
            set{
                _lastCloudContact = value;
                InvalidateSignature ();
            }
        }

        /// <summary>
        /// 0 entries present int the register if this is null
        /// </summary>
        public uint? LastAddedSequenceNumber {
            get{ return _lastAddedSequenceNumber; }
            set{ 
                _lastAddedSequenceNumber = value;
                InvalidateSignature ();
            }
        }

        /// <summary>
        /// 0 entries synchronized to the cloud if this is null
        /// </summary>
        public uint? LastValidatedSequenceNumber {
            get{ return _lastValidatedSequenceNumber; }
            set{ 
                _lastValidatedSequenceNumber = value;
                InvalidateSignature ();
            }
        }

        /// <summary>
        /// This value  is used to hash all entries before this
        /// The number is the number of the entry
        /// The first entry starts with 0
        /// </summary>
        public uint? FirstHashingLeafEnd {
            get { return _firstHashingLeafEndU; }
            set {
                _firstHashingLeafEndU = value;
                InvalidateSignature ();
            }
        }

        /// <summary>
        /// Calculates and returns the numer of entries present in the
        /// local state of the register
        /// </summary>
        public uint LocalEntries { 
            get{

                // Local entries are those added but not yet validated. Examples: added 9 and
                // validated 4 gives 5 (entries 5 to 9); added 9 with nothing validated gives 10;
                // nothing added gives 0.
                if (_lastAddedSequenceNumber.HasValue && _lastValidatedSequenceNumber.HasValue) {
                    return _lastAddedSequenceNumber.Value - _lastValidatedSequenceNumber.Value;
                } else if (!_lastAddedSequenceNumber.HasValue) {
                    return 0;
                } else
                    return _lastAddedSequenceNumber.Value + 1;
                
            }
        }

        /// <summary>
        /// Sequence numbers start at 0, so a last added value of 9 means 10 entries, and null means
        /// none.
        /// </summary>
        public uint TotalEntries { 
            get {
                if (_lastAddedSequenceNumber.HasValue)
                    return _lastAddedSequenceNumber.Value + 1;
                else
                    return 0;
            }
        }

        /// <summary>
        /// The byte Position where the first local entry is stored
        /// </summary>
        public long FirstPosition { 
            get{ return _firstPosition; }
            set{
                _firstPosition = value;
                InvalidateSignature ();
            }
        }

        /// <summary>
        /// Returns a new RegisterStatisticsV7 built from the current one, so callers can change the
        /// counters only through the Increase and Decrease methods, which invalidate the signature.
        /// </summary>
        public RegisterStatisticsV7 StatisticsCopy
        { 
            get { return new RegisterStatisticsV7(_statistics); }
        }

        public decimal GrandTotal 
        { 
            get{ return _statistics.GrandTotal; }
        }

        /// <summary>
        /// The getter hands out the live object; only assigning through the setter calls
        /// InvalidateSignature. The same holds for the two map properties below.
        /// </summary>
        public RegisterEnvironmentV7 Environment { 
            get{ return _environment; }
            set{
                _environment = value;
                InvalidateSignature ();
            }
        }

        public IDictionary<uint, BitArrayEx> FiscalNumberGenerationHistory
        {
            get { return _fiscalNumberGenerationHistory; }
            set 
            {
                _fiscalNumberGenerationHistory = value;
                InvalidateSignature();
            }

        }

        public IDictionary<uint, byte[]> EncryptionInformation
        {
            get { return _encryptionInformation; }
            set
            {
                _encryptionInformation = value;
                InvalidateSignature();
            }

        }

        /// <summary>
        /// Adds the amount and counts one transaction. Example: a total of 10.50 over 3
        /// transactions, with value 2.25, becomes 12.75 over 4.
        /// </summary>
        public void IncreaseGrandTotals(decimal value) {
            _statistics.GrandTotal += value;
            _statistics.GrandTotalTransactions += 1;
            InvalidateSignature ();
        }

        public void IncreaseLocalTotals() {
            _statistics.LocalTotalTransactions += 1;
            InvalidateSignature ();
        }

        public void IncreaseCloudTotals() {
            _statistics.CloudTotalTransactions += 1;
            InvalidateSignature ();
        }

        /// <summary>
        /// Reverses one IncreaseLocalTotals step and, like the other counter methods, invalidates
        /// the signature.
        /// </summary>
        public void DecreaseLocalTotals() {
            _statistics.LocalTotalTransactions -= 1;
            InvalidateSignature ();
        }

        /// <summary>
        /// Writes two magic bytes and then each field. Deserialize reads them back in exactly this
        /// order, so a field that is added, removed or moved must change both methods together.
        /// </summary>
        public void Serialize(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // magic bytes
            stream.WriteByte (MagicBytes.DynamicFileHeaderV41);
            stream.WriteByte (MagicBytes.DynamicFileHeaderV42);

            // The signature string is stored first but is not one of the hash parts.
            Utils.WriteClass (stream, FileHashSignature);
            Utils.WriteDateTimeOffset (stream, _registerLastWrite);
            Utils.Write (stream, _lastCloudContact);
            Utils.Write (stream, _currentCloudOffset);
            Utils.Write (stream, _lastAddedSequenceNumber);
            Utils.Write (stream, _lastValidatedSequenceNumber);
            Utils.WriteStruct (stream, _firstPosition);
            Utils.Write (stream, _firstHashingLeafEndU);
            _environment.Serialize (stream);
            _statistics.Serialize (stream);

            // The maps come last, after environment and statistics have serialized themselves.
            Utils.WriteDictionary(stream, _fiscalNumberGenerationHistory);
            Utils.WriteDictionary(stream, _encryptionInformation);

        }

        /// <summary>
        /// Throws InvalidOperationException if either magic byte is missing or differs, before
        /// reading any field.
        /// </summary>
        public static DynamicFileHeaderV7 Deserialize(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // ReadByte returns -1 at end of stream, hence the negative check before the value
            // comparison.
            int magic0 = stream.ReadByte ();
            if (magic0 < 0)
                throw new InvalidOperationException ("Magic Bytes expected #0");
            if (magic0 != MagicBytes.DynamicFileHeaderV41)
                throw new InvalidOperationException ("Magic Bytes expected #1");
            int magic1 = stream.ReadByte ();
            if (magic1 < 0)
                throw new InvalidOperationException ("Magic Bytes expected #2");
            if (magic1 != MagicBytes.DynamicFileHeaderV42)
                throw new InvalidOperationException ("Magic Bytes expected #3");


            // The object initializer runs after the parameterless constructor and replaces its
            // default environment and statistics. It sets the fields directly, so no setter and no
            // InvalidateSignature runs during loading.
            return new DynamicFileHeaderV7 {
                FileHashSignature = Utils.ReadClass<string>(stream),
                _registerLastWrite = Utils.Read<DateTimeOffset> (stream),
                _lastCloudContact = Utils.Read<DateTimeOffset?> (stream),
                _currentCloudOffset = Utils.Read<TimeSpan?> (stream),
                _lastAddedSequenceNumber = Utils.Read<uint?> (stream),
                _lastValidatedSequenceNumber = Utils.Read<uint?> (stream),
                _firstPosition = Utils.Read<long> (stream),
                _firstHashingLeafEndU = Utils.Read<uint?> (stream),
                _environment = RegisterEnvironmentV7.Deserialize (stream),
                _statistics = RegisterStatisticsV7.Deserialize (stream),
                _fiscalNumberGenerationHistory = Utils.ReadDictionary<uint, BitArrayEx>(stream),
                _encryptionInformation = Utils.ReadDictionary<uint, byte[]>(stream)

            };


        }

        #region IDynamicFilePropertiesV7 implementation

        /// <summary>
        /// These explicit interface members forward to the SignedBase values, so interface callers
        /// see the same signature as the base class.
        /// </summary>
        string IDynamicFilePropertiesV7.HashSignatureString
        {
            get { return base.HashSignatureString; }
        }

        byte[] IDynamicFilePropertiesV7.HashSignatureBytes
        {
            get { return base.HashSignatureBytes; }
        }

        #endregion


    }
}
