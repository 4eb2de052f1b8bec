/*
 * Holds header state (write time, cloud contact data, sequence counters, first position,
 * environment, statistics, fiscal number history and encryption information) and signs it through
 * SignedBase as eleven hash parts. Each setter of a hashed field, and each counter update, calls
 * InvalidateSignature after the change. Three constructors convert V3, V4 and V5 headers.
 * Serialize and Deserialize move the same fields through a stream in one fixed order behind two
 * magic bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELTARO.DALDEVEX.FileLayer.V3;
using MELTARO.DALDEVEX.FileLayer.V4;
using MELTARO.DALDEVEX.FileLayer.V5;
using Universal.Common.Collections;
using Universal.Common.Serialization;
using Universal.Crypto;

namespace MELTARO.DALDEVEX.FileLayer.V6
{
    [Obsolete]
    public class DynamicFileHeaderV6 : SignedBase, IDynamicFilePropertiesV6
    {
        public const int MaxLength = 400000;

        /// <summary>
        /// Not among the hash parts, and its setter does not invalidate the signature; Serialize
        /// still writes it first.
        /// </summary>
        public string FileHashSignature { get; set; }
        protected override int? HashParts
        {
            get { return 11; }
        }
        /// <summary>
        /// Parts come in a fixed order, 0 to 10, and any other index throws. Nullable counters and
        /// the first position are widened to decimal?, keeping null as null. The environment and
        /// statistics contribute their own signature strings, and the two dictionaries contribute
        /// their serialized bytes.
        /// </summary>
        protected override IEnumerable<byte> GetHashPart(int i)
        {
            switch (i)
            {
                case 0:
                    return Utils.ByteConvert((DateTimeOffset?)_registerLastWrite);
                case 1:
                    return Utils.ByteConvert(_lastCloudContact);
                case 2:
                    return Utils.ByteConvert(_currentCloudOffset);
                case 3:
                    return Utils.ByteConvert(_lastAddedSequenceNumber == null ? (decimal?)null : _lastAddedSequenceNumber.Value);
                case 4:
                    return Utils.ByteConvert(_lastValidatedSequenceNumber == null ? (decimal?)null : _lastValidatedSequenceNumber.Value);
                case 5:
                    return Utils.ByteConvert((decimal?)_firstPosition);
                case 6:
                    return Utils.ByteConvert(_firstHashingLeafEndU == null ? (decimal?)null : _firstHashingLeafEndU.Value);
                case 7:
                    return Utils.ByteConvert(_environment.HashSignatureString);
                case 8:
                    return Utils.ByteConvert(_statistics.HashSignatureString);
                case 9:
                    {
                        // The part is the dictionary as Utils.WriteDictionary serializes it, the
                        // same writer Serialize uses.
                        MemoryStream stream = new MemoryStream();
                        Utils.WriteDictionary<uint, BitArrayEx>(stream, _fiscalNumberGenerationHistory);
                        return stream.ToArray();
                    }
                case 10:
                    {
                        MemoryStream stream = new MemoryStream();
                        Utils.WriteDictionary<uint, byte[]>(stream, _encryptionInformation);
                        return stream.ToArray();
                    }
                default:
                    throw new InvalidOperationException("not allowed");
            }
        }

        private DateTimeOffset _registerLastWrite;
        private DateTimeOffset? _lastCloudContact;
        private TimeSpan? _currentCloudOffset;
        private uint? _lastAddedSequenceNumber;
        private uint? _lastValidatedSequenceNumber;

        private long _firstPosition;
        private uint? _firstHashingLeafEndU;

        /// <summary>
        /// These defaults give a header from the parameterless constructor a zeroed statistics
        /// block; each conversion constructor and Deserialize replace both fields.
        /// </summary>
        private RegisterEnvironmentV6 _environment = new RegisterEnvironmentV6();
        private RegisterStatisticsV6 _statistics = new RegisterStatisticsV6
        {
            GrandTotal = 0.0m,
            GrandTotalTransactions = 0,
            LocalTotalTransactions = 0,
            CloudTotalTransactions = 0
        };
        /// <summary>
        /// Both dictionaries stay null after the parameterless constructor until they are set or
        /// read from a stream.
        /// </summary>
        private IDictionary<uint, BitArrayEx> _fiscalNumberGenerationHistory;
        private IDictionary<uint, byte[]> _encryptionInformation;

        /// <summary>
        /// Both sequence numbers start null, meaning no entry yet, so TotalEntries and LocalEntries
        /// report 0.
        /// </summary>
        public DynamicFileHeaderV6()
        {
            _lastAddedSequenceNumber = null;
            _lastValidatedSequenceNumber = null;
        }

        /// <summary>
        /// Copies each field from the V5 header except FileHashSignature, which stays null. A null
        /// fiscal history becomes an empty dictionary, while the encryption information goes to the
        /// Dictionary copy constructor, which throws on null.
        /// </summary>
        public DynamicFileHeaderV6(DynamicFileHeaderV5 v5)
        {
            if (v5 == null)
            {
                throw new ArgumentNullException("v5");
            }

            _registerLastWrite = v5.RegisterLastWrite;
            _lastCloudContact = v5.LastCloudContact;
            _currentCloudOffset = v5.CurrentCloudOffset;
            _lastAddedSequenceNumber = v5.LastAddedSequenceNumber;
            _lastValidatedSequenceNumber = v5.LastValidatedSequenceNumber;
            _firstPosition = v5.FirstPosition;
            _firstHashingLeafEndU = v5.FirstHashingLeafEnd;
            _environment = new RegisterEnvironmentV6(v5.Environment);
            _statistics = new RegisterStatisticsV6(v5.StatisticsCopy);
            _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>();
            if (v5.FiscalNumberGenerationHistory != null)
            {
                _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(v5.FiscalNumberGenerationHistory);
            }
            _encryptionInformation = new Dictionary<uint, byte[]>(v5.EncryptionInformation);
        }

        /// <summary>
        /// V3 stores counters as signed values, and any negative value becomes null here: a
        /// LastAddedSequenceNumber of -1 gives null, and 7 gives 7. History keys are cast to uint
        /// and each bit array is rebuilt from its compact form. Encryption information starts
        /// empty.
        /// </summary>
        public DynamicFileHeaderV6(DynamicFileHeaderV3 dv3)
        {
            if (dv3 == null)
            {
                throw new ArgumentNullException("dv3");
            }

            _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>();
            if (dv3.FiscalNumberGenerationHistory != null)
            {
                foreach (var keyValuePair in dv3.FiscalNumberGenerationHistory)
                {
                    _fiscalNumberGenerationHistory[(uint) keyValuePair.Key] =
                        new BitArrayEx(keyValuePair.Value.CompactRepresentation);
                }
            }
            _encryptionInformation = new Dictionary<uint, byte[]>();

            _registerLastWrite = dv3.RegisterLastWrite;
            _lastCloudContact = dv3.LastCloudContact;
            _currentCloudOffset = dv3.CurrentCloudOffset;
            _lastAddedSequenceNumber = dv3.LastAddedSequenceNumber >= 0 ? (uint?) dv3.LastAddedSequenceNumber : null;
            _lastValidatedSequenceNumber = dv3.LastValidatedSequenceNumber >= 0
                                               ? (uint?) dv3.LastValidatedSequenceNumber
                                               : null;
            _firstPosition = dv3.FirstPosition;
            _firstHashingLeafEndU = dv3.FirstHashingLeafEnd >= 0 ? (uint?) dv3.FirstHashingLeafEnd : null;
            _environment = new RegisterEnvironmentV6(dv3.Environment);
            _statistics = new RegisterStatisticsV6(dv3.StatisticsCopy);
            FileHashSignature = dv3.FileHashSignature;
        }

        /// <summary>
        /// Copies the V4 fields directly. When dv4 has no fiscal history the field stays null,
        /// unlike the V3 and V5 paths, while null encryption information becomes an empty
        /// dictionary.
        /// </summary>
        public DynamicFileHeaderV6(DynamicFileHeaderV4 dv4)
        {
            if (dv4 == null)
            {
                throw new ArgumentNullException("dv4");
            }

            if (dv4.FiscalNumberGenerationHistory != null)
            {
                _fiscalNumberGenerationHistory = new Dictionary<uint, BitArrayEx>(dv4.FiscalNumberGenerationHistory);
            }
            _encryptionInformation = dv4.EncryptionInformation == null
                                         ? new Dictionary<uint, byte[]>()
                                         : new Dictionary<uint, byte[]>(dv4.EncryptionInformation);
            
            _registerLastWrite = dv4.RegisterLastWrite;
            _lastCloudContact = dv4.LastCloudContact;
            _currentCloudOffset = dv4.CurrentCloudOffset;
            _lastAddedSequenceNumber = dv4.LastAddedSequenceNumber;
            _lastValidatedSequenceNumber = dv4.LastValidatedSequenceNumber;
            _firstPosition = dv4.FirstPosition;
            _firstHashingLeafEndU = dv4.FirstHashingLeafEnd;
            _environment = new RegisterEnvironmentV6(dv4.Environment);
            _statistics = new RegisterStatisticsV6(dv4.StatisticsCopy);
            FileHashSignature = dv4.FileHashSignature;
        }

        public DateTimeOffset RegisterLastWrite
        {
            get { return _registerLastWrite; }
            set
            {
                _registerLastWrite = value;
                InvalidateSignature();
            }
        }

        public TimeSpan? CurrentCloudOffset
        {
            get { return _currentCloudOffset; }
            set
            {
                _currentCloudOffset = value;
                InvalidateSignature();
            }
        }

        public DateTimeOffset? LastCloudContact
        {
            get { return _lastCloudContact; }
            set
            {
                _lastCloudContact = value;
                InvalidateSignature();
            }
        }

        public uint? LastAddedSequenceNumber
        {
            get { return _lastAddedSequenceNumber; }
            set
            {
                _lastAddedSequenceNumber = value;
                InvalidateSignature();
            }
        }

        public uint? LastValidatedSequenceNumber
        {
            get { return _lastValidatedSequenceNumber; }
            set
            {
                _lastValidatedSequenceNumber = value;
                InvalidateSignature();
            }
        }

        public uint? FirstHashingLeafEnd
        {
            get { return _firstHashingLeafEndU; }
            set
            {
                _firstHashingLeafEndU = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        /// Counts entries added but not yet validated. With 9 added and 4 validated the result is
        /// 5; with none validated it is every entry, 9 + 1 = 10; with none added it is 0.
        /// </summary>
        public uint LocalEntries
        {
            get
            {
                if (_lastAddedSequenceNumber.HasValue && _lastValidatedSequenceNumber.HasValue)
                {
                    return _lastAddedSequenceNumber.Value - _lastValidatedSequenceNumber.Value;
                }
                if (!_lastAddedSequenceNumber.HasValue)
                {
                    return 0;
                }
                return _lastAddedSequenceNumber.Value + 1;
            }
        }

        /// <summary>
        /// With entries 0 to 9 added, LastAddedSequenceNumber is 9 and the total is 10; null means
        /// no entries and gives 0.
        /// </summary>
        public uint TotalEntries
        {
            get
            {
                if (_lastAddedSequenceNumber.HasValue)
                {
                    return _lastAddedSequenceNumber.Value + 1; // _lastAddedSequenceNumber starts counting at 0, with entry 0 being 1; so we have to + 1.
                }
                return 0;
            }
        }

        public long FirstPosition
        {
            get { return _firstPosition; }
            set
            {
                _firstPosition = value;
                InvalidateSignature();
            }
        }

        /// <summary>
        /// Returns a new RegisterStatisticsV6 built from the field rather than the field itself.
        /// Within this class the statistics change through the four counter methods below, each of
        /// which invalidates the signature.
        /// </summary>
        public RegisterStatisticsV6 StatisticsCopy
        {
            get { return new RegisterStatisticsV6(_statistics); }
        }

        /// <summary>
        /// Reads the live statistics field, not a copy.
        /// </summary>
        public decimal GrandTotal
        {
            get { return _statistics.GrandTotal; }
        }

        public RegisterEnvironmentV6 Environment
        {
            get { return _environment; }
            set
            {
                _environment = value;
                InvalidateSignature();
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
        /// Adds the amount to the grand total and counts one transaction: a total of 10.00 with 3
        /// transactions becomes 12.50 with 4 after adding 2.50.
        /// </summary>
        public void IncreaseGrandTotals(decimal value)
        {
            _statistics.GrandTotal += value;
            _statistics.GrandTotalTransactions++;
            InvalidateSignature();
        }

        public void IncreaseLocalTotals()
        {
            _statistics.LocalTotalTransactions++;
            InvalidateSignature();
        }

        public void IncreaseCloudTotals()
        {
            _statistics.CloudTotalTransactions++;
            InvalidateSignature();
        }

        public void DecreaseLocalTotals()
        {
            _statistics.LocalTotalTransactions--;
            InvalidateSignature();
        }

        /// <summary>
        /// Writes two magic bytes, then the signature string and the fields in the order
        /// Deserialize reads them. Changing one order without the other breaks the reading of
        /// stored headers.
        /// </summary>
        public void Serialize(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            stream.WriteByte(MagicBytes.DynamicFileHeaderV41);
            stream.WriteByte(MagicBytes.DynamicFileHeaderV42);

            Utils.WriteClass(stream, FileHashSignature);
            
            Utils.WriteDateTimeOffset(stream, _registerLastWrite);
            Utils.Write(stream, _lastCloudContact);
            Utils.Write(stream, _currentCloudOffset);
            Utils.Write(stream,  _lastAddedSequenceNumber);
            Utils.Write(stream, _lastValidatedSequenceNumber);
            
            Utils.WriteStruct(stream, _firstPosition);

            Utils.Write(stream, _firstHashingLeafEndU);
            
            // Environment and statistics write their own layouts, and their Deserialize methods
            // read them back at the same position.
            _environment.Serialize(stream);
            _statistics.Serialize(stream);

            // The dictionaries come last, fiscal history before encryption information, the same
            // order as hash parts 9 and 10.
            Utils.WriteDictionary(stream, _fiscalNumberGenerationHistory);
            Utils.WriteDictionary(stream, _encryptionInformation);
        }

        /// <summary>
        /// Each magic byte is checked first for end of stream, where ReadByte returns -1, and then
        /// for its expected value, with a separate message for each of the four failures.
        /// </summary>
        public static DynamicFileHeaderV6 Deserialize(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            int magicByteControl0 = stream.ReadByte();
            if (magicByteControl0 < 0)
            {
                throw new InvalidOperationException("Magic Bytes expected #0");
            }
            if (magicByteControl0 != MagicBytes.DynamicFileHeaderV41)
            {
                throw new InvalidOperationException("Magic Bytes expected #1");
            }

            int magicByteControl1 = stream.ReadByte();
            if (magicByteControl1 < 0)
            {
                throw new InvalidOperationException("Magic Bytes expected #2");
            }
            if (magicByteControl1 != MagicBytes.DynamicFileHeaderV42)
            {
                throw new InvalidOperationException("Magic Bytes expected #3");
            }

            // Object initializer members are evaluated in written order, so this list must match
            // the write order in Serialize. Fields are assigned directly, so no setter invalidates
            // the signature here.
            return new DynamicFileHeaderV6
                   {
                       FileHashSignature = Utils.ReadClass<string>(stream),
                       
                       _registerLastWrite = Utils.Read<DateTimeOffset>(stream),
                       _lastCloudContact = Utils.Read<DateTimeOffset?>(stream),
                       _currentCloudOffset = Utils.Read<TimeSpan?>(stream),
                       _lastAddedSequenceNumber = Utils.Read<uint?>(stream),
                       _lastValidatedSequenceNumber = Utils.Read<uint?>(stream),

                       _firstPosition = Utils.Read<long>(stream),

                       _firstHashingLeafEndU = Utils.Read<uint?>(stream),
                       
                       _environment = RegisterEnvironmentV6.Deserialize(stream),
                       _statistics = RegisterStatisticsV6.Deserialize(stream),

                       _fiscalNumberGenerationHistory = Utils.ReadDictionary<uint, BitArrayEx>(stream),
                       _encryptionInformation = Utils.ReadDictionary<uint, byte[]>(stream)
                   };
        }

        /// <summary>
        /// Explicit interface member that forwards to the inherited HashSignatureString.
        /// </summary>
        string IDynamicFilePropertiesV6.HashSignatureString
        {
            get { return HashSignatureString; }
        }
    }
}
